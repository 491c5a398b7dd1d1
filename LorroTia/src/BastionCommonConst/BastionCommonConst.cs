/*
 * Integer codes shared by the drivers: device states, device types, and one string key used by
 * drivers. Drivers return the state codes from `GetDeviceState` and compare a sub-device's
 * `DevType` against the type codes. These are plain `const` fields, so their values are compiled
 * into every caller. Changing a value therefore needs every user to be rebuilt.
 */
namespace BastionCommonConst
{
    /// <summary>
    /// Device state codes run contiguously from 0 to 49, so each one fits in the `sbyte` that
    /// `GetDeviceState` returns.
    /// </summary>
    static class TBastionDevStates
	{
		/// <summary>
		/// Default state; `BaseDrvInst.GetDeviceState` returns it when a driver does not override
		/// that method.
		/// </summary>
		public const int pstUnknown = 0;
		public const int pstNormal = 1;
		public const int pstNot = 2;
		public const int pstNotActive = 3;
		public const int pstAlarm = 4;
		public const int pstTrouble = 5;
		public const int pstAlarmIn = 6;
		public const int pstAlarmOut = 7;
		public const int pstAlarmInLimit = 8;
		public const int pstAlarmOutLimit = 9;
		public const int pstCrack = 10;
		public const int pstCrackLimit = 11;
		public const int pstIn = 12;
		public const int pstInLimit = 13;
		public const int pstNormLimit = 14;
		public const int pstNotLimit = 15;
		public const int pstNotLockLimit = 16;
		public const int pstOpen = 17;
		public const int pstOpened = 18;
		public const int pstOpenLimit = 19;
		public const int pstOut = 20;
		public const int pstOutLimit = 21;
		public const int pstTroubleClose = 22;
		public const int pstTroubleCloseLimit = 23;
		public const int pstTroubleOpen = 24;
		public const int pstTroubleOpenLimit = 25;
		public const int pstAlarmOpenHalf = 26;
		public const int pstAlarmOpenHalfLimit = 27;
		public const int pstAlarmNotLock = 28;
		public const int pstOpenHalf = 29;
		public const int pstOpenHalfLimit = 30;
		public const int pstOn = 31;
		public const int pstOff = 32;
		public const int pstNotReady = 33;
		public const int pstActive = 34;
		public const int pstLock = 35;
		public const int pstNotLock = 36;
		public const int pstInForce = 37;
		public const int pstOutForce = 38;
		public const int pstAlarmTrouble = 39;
		public const int pstEntry = 40;
		public const int pstRecord = 41;
		public const int pstLockedNormal = 42;
		public const int pstNormalLocked = 43;
		public const int pstOpenNormal = 44;
		public const int pstNormalOpen = 45;
		public const int pstOpenLocked = 46;
		public const int pstLockedOpen = 47;
		public const int pstHalfArmed = 48;
		public const int pstPreAlarm = 49;
	}

    /// <summary>
    /// Device type codes compared with `IBSubDevice.DevType`, for example by `GetChildDeviceList`
    /// and in license binding. Some names share a value, so a type check cannot tell those names
    /// apart.
    /// </summary>
    static class TBastionDevTypes
	{
		/// <summary>
		/// `tpSystem`, `tpUser` and `tpDriverDevice` are all 0, so a match on 0 accepts any of the
		/// three.
		/// </summary>
		public const int tpSystem = 0;
		public const int tpUser = 0;
		public const int tpDriverDevice = 0;
		public const int tpCamera = 1;
		public const int tpMCam = 2;
		public const int tpDoor = 3;
		public const int tpGate = 4;
		public const int tpCU = 5;
		public const int tpAlarmInput = 6;
		public const int tpDetMet = 7;
		public const int tpFlame = 8;
		public const int tpKey = 9;
		public const int tpOut = 10;
		public const int tpPlan = 11;
		/// <summary>
		/// Same value as `tpPlan`, so a check for 11 matches both.
		/// </summary>
		public const int tpMap = 11;
		public const int tpZone = 12;
		public const int tpPart = 13;
		public const int tpAdrSmoke = 14;
		public const int tpAdrHeat = 15;
		public const int tpAdrFireKey = 16;
		public const int tpAdrSubZone = 17;
		public const int tpFireGroup = 18;
		public const int tpReader = 19;
		public const int tpKeyboard = 20;
		public const int tpAlarmZone24h = 21;
		public const int tpTurnstation = 22;
		public const int tpMonitorModule = 23;
		public const int tpControlModule = 24;
		public const int tpGateway = 25;
		public const int tpServer = 26;
		public const int tpPartsGroup = 27;
		public const int tpElsysMBNet = 28;
		public const int tpOper = 29;
		public const int tpPanelUser = 30;
		public const int tpLocalPart = 31;
		public const int tpAddressDevice = 32;
		public const int tpRROP = 33;
		public const int tpGlobalPart = 34;
		public const int tpBRoute = 35;
		public const int tpBCheckpoint = 36;
		public const int tpVirtual1 = 37;
		public const int tpVirtual2 = 38;
		public const int tpVirtual3 = 39;
		public const int tpElsysMBESubNet = 40;
		public const int tpElsysMBEDevice = 41;
		public const int tpSerialPort = 42;
		public const int tpGroup = 43;
		public const int tpCUEsa = 44;
		public const int tpCUMesa = 45;
		public const int tpScript = 46;
		public const int tpOPSGroup = 47;
		public const int tpLamp = 48;
		/// <summary>
		/// Sits outside the contiguous 0–48 range, at the top of the byte range.
		/// </summary>
		public const int tpEmpty = 255;
	}

	static class TDrvCommonConst
	{
		/// <summary>
		/// String key, holding its own name as its value.
		/// </summary>
		public const string IndexInGroup = "IndexInGroup";
	}
}
