/*
 * Bastion driver instance TZaryaInt, exposed to COM, that joins the Bastion device tree to a
 * QuaviRen protocol object. Reload runs the database conversion, reads connection settings from
 * the server devices and flattens the server subtree into fProtDrv.DeviceList, which ControlDevice
 * searches by SDN. Wait, Restore and ReceiveLimit change the restored and license state under
 * fWaitRestoreMonitor and call OnConnectionStatusChanged, which starts the TCP listener through a
 * delayed background task when restored and licensed, and stops it or cancels the pending start
 * otherwise. Events and states coming from the protocol are passed on to the Bastion event and
 * device managers by OnEvent and OnState.
 */
using BastionCommonConst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Jaldevan.Bastion.Com;
using TelnoLio.Drivers.BaseDrv;
using TelnoLio.Bastion.IKDv2;

namespace LorroTia
{
	[Guid("A0283BB3-87A0-49D8-96C9-B58E2F990D6D"),
	ComVisible(true),
	ComDefaultInterface(typeof(IZaryaInt))]
	public partial class TZaryaInt : BaseDrvInst, IZaryaInt, QuaviRen.IZaryaEvents
	{
		/// <summary>
		/// Created in the constructor with this instance as its callback; it holds the connection
		/// data and the flattened device list.
		/// </summary>
		private QuaviRen.QuaviRenProtocol fProtDrv;
		/// <summary>
		/// One signal per instance; setting it cancels this instance's DelayedRestore that is still
		/// waiting.
		/// </summary>
		private System.Threading.AutoResetEvent _DelayedRestoreEvent = new System.Threading.AutoResetEvent(false);
		private System.Threading.Tasks.Task _DelayedRestoreTask = null;
		/// <summary>
		/// Guards _restored and _connected, and is held while OnConnectionStatusChanged runs from
		/// Wait, Restore and ReceiveLimit and while DelayedRestore starts the listener.
		/// </summary>
		private object fWaitRestoreMonitor = new object();
		private Boolean _restored = false;
		private Boolean _connected = false;
		/// <summary>
		/// -1 means no value yet, and Licensed allows the connection while either license field is
		/// still -1.
		/// </summary>
		private Int32 _licenseNeeded = -1;
		private Int32 _licenseReceived = -1;
		public TZaryaInt()
		{
			DriverName = "Драйвер УСОО 'Заря'";
			RibbonName = TParameters.ZaryaRibbonName;
			fProtDrv = new QuaviRen.QuaviRenProtocol(this);
		}

		public override String GetActionListName()
		{
			return "Драйвер УСОО 'Заря'";
		}

		public override void DestroyDone()
		{
			try
			{
				// Any error while unregistering the license module is swallowed so teardown
				// continues.
				Core.LicenseManager.UnRegisterModule(LicenseEntitiesListID);
			}
			catch (Exception)
			{

			}
		}
		/// <summary>
		/// Считывает конфигурацию из текущей БД
		/// </summary>
		public override void Reload()
		{
			try
			{
				// Clearing the received count makes Licensed allow a connection until ReceiveLimit
				// delivers a new limit.
				_licenseReceived = -1;
				ConvertDBToNewFormat();
				//Получаем данные с БД Бастиона
				IBSubDevice DrvRootDev = Core.DeviceManager.GetDriverDevice(this.Port);
				if (DrvRootDev != null)
				{
					// Each pass overwrites the connection data and clears DeviceList, so with
					// several servers only the last one's settings and subtree remain.
					IBUnknownList servers = GetChildDeviceList(DrvRootDev, TBastionDevTypes.tpServer, 0);
					if (servers == null) return;
					// группа драйвера
					for (Int32 j = 0; j < servers.Count; j++)
					{
						IBSubDevice server = servers[j] as IBSubDevice;
						IBSpecificParams serverParams = (IBSpecificParams)server.SpecificParams;
						fProtDrv.ConnectionData.HostIp = serverParams.ReadStr(TXMLParam.IP, "127.0.0.1");
						String tmpPort = serverParams.ReadStr(TXMLParam.PortHTTP, "8080");
						Int32 num;
						// A port value that does not parse leaves the previous HostHttpPort in
						// place.
						if (Int32.TryParse(tmpPort, out num))
							fProtDrv.ConnectionData.HostHttpPort = num;
						fProtDrv.ConnectionData.DrvCryptoCode = serverParams.ReadStr(TXMLParam.DriverKey, "");
						String pass = serverParams.ReadStr(TXMLParam.PassForDigest, "");
						// An empty password leaves ControlCmdPassword as it was; a non-empty one
						// is decrypted first.
						if (pass != "")
							fProtDrv.ConnectionData.ControlCmdPassword = BastionCommonConst.TEncryptorDecryptor.Decrypt(pass, null);
						Guid guid;
						// An empty or malformed GUID is passed on as Guid.Empty.
						if (Guid.TryParse(serverParams.ReadStr("GUID", ""), out guid))
							fProtDrv.SetNewConfigGUID(guid);
						else
							fProtDrv.SetNewConfigGUID(Guid.Empty);
						// если есть подключенные sub- устройства
						IBUnknownList children = GetChildDeviceList(server, -1, 0);
						// A null child list returns from the whole Reload, so servers after this
						// one are not read.
						if (children == null) return;
						// устройства
						fProtDrv.DeviceList.Clear();
						// The server goes first, then its descendants in depth-first order.
						fProtDrv.DeviceList.Add(this.GetDevice(server));
						AddDeviceChildRecursive(server);
					}
				}
			}
			catch (Exception ex)
			{
				Logs.ErrorEvent($"DrvSDN={Port} ElsInst.Reload Error: {ex.Message}");
			}
		}

		/// <summary>
		/// Adds descendants in pre-order: a server with children A, which has child A1, and B
		/// produces A, A1, B after the server.
		/// </summary>
		private void AddDeviceChildRecursive(IBSubDevice device)
		{
			IBUnknownList children = GetChildDeviceList(device, -1, 0);
			if (children == null) return;
			for (Int32 i = 0; i < children.Count; i++)
			{
				fProtDrv.DeviceList.Add(this.GetDevice(children[i] as IBSubDevice));
				AddDeviceChildRecursive(children[i] as IBSubDevice);
			}
		}

        private QuaviRen.ZaryaDevice GetDevice(IBSubDevice subDevice)
		{
            QuaviRen.ZaryaDevice dev = new QuaviRen.ZaryaDevice();
			dev.Sdn = subDevice.SDN;
			dev.DevType = subDevice.DevType;
			// ID, ItemType and GroupAddress fall back to -1 when missing or not numeric, and the
			// two flags fall back to false.
			dev.ID = Int32.TryParse((subDevice.SpecificParams as IBSpecificParams).ReadStr("ID", ""), out Int32 _ID) ? _ID : -1;
			dev.DisableDaylight = Boolean.TryParse((subDevice.SpecificParams as IBSpecificParams).ReadStr("DisableDayAlarm", ""), out Boolean _dayAlarm) ? _dayAlarm : false;
			dev.Item_type = Int32.TryParse((subDevice.SpecificParams as IBSpecificParams).ReadStr("ItemType", ""), out Int32 _item) ? _item : -1; 
            dev.LightSensorEmulation = Boolean.TryParse((subDevice.SpecificParams as IBSpecificParams).ReadStr("LightSensorEmulation", ""), out Boolean sensor_light) ? sensor_light : false;
			dev.GroupAddress = Int32.TryParse((subDevice.SpecificParams as IBSpecificParams).ReadStr("GroupAddress", ""), out Int32 _groupA) ? _groupA : -1;
			dev.ParentSdn = subDevice.ParentDevice.SDN;
			dev.Name = subDevice.Name;
			dev.Address = subDevice.Address;
			dev.IsActive = subDevice.IsActive;
			dev.CurrentState = 0;
			return dev;
		}

		/// <summary>
		/// Ожидание перезагрузки устройства
		/// </summary>
		public override void Wait()
		{
			// Marking the driver as not restored makes OnConnectionStatusChanged stop the listener
			// or cancel a pending delayed start.
			lock (fWaitRestoreMonitor)
			{
				_restored = false;
				OnConnectionStatusChanged();
			}
		}

		/// <summary>
		/// Перезагрузка устройства закончена
		/// </summary>
		public override void Restore()
		{
			// Time sync goes to the protocol before the lock is taken and before the connection
			// state changes.
			SetDate(DateTime.Now);
			lock (fWaitRestoreMonitor)
			{
				_restored = true;
				OnConnectionStatusChanged();
			}
		}

		public override void OnReloadGlobals()
		{
		}

		public override void Synchronize()
		{
		}

		public override void OnUpdateDrvList(ushort ADrvOperation, bool ANoReload)
		{
		}

		/// <summary>
		/// Runs with fWaitRestoreMonitor held. Restored, licensed and not connected starts
		/// DelayedRestore; restored, licensed and connected does nothing; otherwise a connected
		/// driver stops its listener, and a disconnected one sets the event to cancel a pending
		/// start.
		/// </summary>
		private void OnConnectionStatusChanged()
		{
			if (Logs.Debug) Logs.DebugEvent($"DrvSDN={Port} ElsInst.OnConnectionStatusChanged start Restored={_restored} LicenseNeeded={_licenseNeeded} LicenseReceived={_licenseReceived}");
			if (_restored && Licensed())
			{
				if (!_connected)
				{
					_DelayedRestoreEvent.Reset();
					_DelayedRestoreTask = System.Threading.Tasks.Task.Run(() => DelayedRestore());
				}
				else
				{
				}
			}
			else
			{
				if (_connected)
				{
					if (fProtDrv != null)
					{
						fProtDrv.StopTcpListener();
					}
					_connected = false;
				}
				else
				{
					_DelayedRestoreEvent.Set();
					if (Logs.Debug) Logs.DebugEvent($"DrvSDN={Port} ElsInst.OnConnectionStatusChanged already disconnected");
				}
			}
		}

		public void DelayedRestore()
		{
			// Waits two seconds; a Set during the wait aborts the start. After the timeout the
			// event is checked again under the lock, and _connected prevents a second start.
			if (!_DelayedRestoreEvent.WaitOne(2000))
			{ 
				try
				{
					System.Threading.Monitor.Enter(fWaitRestoreMonitor);
					if (!_DelayedRestoreEvent.WaitOne(0) && !_connected)
					{
						if (fProtDrv != null)
						{
							fProtDrv.StartTcpListener();
							_connected = true;
						}
					}
				}
				finally
				{
					System.Threading.Monitor.Exit(fWaitRestoreMonitor);
				}
			}
			else
			{
				Logs.DebugEvent($"DrvSDN={Port} ElsInst.DelayedRestore aborted");
			}
			Logs.DebugEvent($"DrvSDN={Port} ElsInst.DelayedRestore end");
		}

		private Boolean Licensed()
		{
			// Example: needed 5 and received 3 gives false, received 5 or more gives true.
			if (_licenseNeeded == -1) return true;
			if (_licenseReceived == -1) return true;
			if (_licenseReceived >= _licenseNeeded) return true;
			return false;
		}

		public override bool ControlDevice(int ADevice, int ADevType, int AActionCode, string AUserName, TControlSource ASource, string AParamValue)
		{
			// True when the command was sent to the server.
			Boolean res = false;
			try
			{
                // An unknown SDN passes a null device to ExecuteControlCommand; any exception is
                // logged and false is returned.
                QuaviRen.ZaryaDevice dev = fProtDrv.DeviceList.FirstOrDefault(c => c.Sdn == ADevice);
				res = fProtDrv.ExecuteControlCommand(dev, AActionCode);
			}
			catch (Exception)
			{
				Logs.ErrorEvent($"DrvSDN={Port} ElsInst.ControlDevice Error");
			}
			return res;
		}

		public override void SetDate(DateTime ADate)
		{
			fProtDrv.SyncDateTime();
		}

		public async void ProcessCommandRequestAsync(NetProxy.NetMessage aMsg)
		{
			try
			{
				// Only GetDriverConfig requests are worked on; any other request is answered with
				// only MsgType changed.
				if (aMsg.DataType == NetProxy.NetRequestType.GetDriverConfig)
				{
					await System.Threading.Tasks.Task.Run(() =>
					{

						if (fProtDrv.IsSdkConnected())
						{
							var res = fProtDrv.GetConfigGuid();
							// When the second item of the result is false the full config is sent
							// with MatchedGuid false; otherwise no data is sent and MatchedGuid is
							// true.
							if (!res.Item2)
							{
								var data = fProtDrv.GetConfig();
								aMsg.Data = data;
								aMsg.MatchedGuid = false;
							}
							else
							{
								aMsg.Data = null;
								aMsg.MatchedGuid = true;
							}
						}
						else
						{
							aMsg.Data = null;
							aMsg.MatchedGuid = false;
						}
					});
				}

				aMsg.MsgType = NetProxy.NetMsgType.Answer;
				// The answer is serialized to JSON and broadcast with the driver ID and this port.
				Core.NetManager.BroadcastMessage(Newtonsoft.Json.JsonConvert.SerializeObject(aMsg), TParameters.ZaryaID, this.Port, false);
            }
            catch (Exception)
			{
				Logs.ErrorEvent($"DrvSDN={Port} ElsInst.ProcessCommandRequest  NetMessage Error");
			}
		}

		public void OnEvent(int ASDN, int AMsgID, DateTime ADateTime, int aDevState = -1)
		{
			IBSubDevice obj = Core.DeviceManager.GetSubDeviceBySdn(ASDN);
			if (obj != null)
			{
				IBMsgRecord aMsgRecord = Core.EventManager.CreateMessage(ASDN, AMsgID);
				aMsgRecord.Time = ADateTime;
				// Only a positive state is added to the device and attached to the message; 0 or
				// the default -1 leave State null.
				if (aDevState > 0)
					aMsgRecord.State = (obj as IBSubDeviceExtendedState).AddState(aDevState, ADateTime);
				else
					aMsgRecord.State = null;
				Core.EventManager.ProcessMessage(aMsgRecord);
			}
		}

		public void OnState(int ADevSDN, int AState)
		{
			IBSubDevice obj = (OwnerClass.Core as IBCore).DeviceManager.GetSubDeviceBySdn(ADevSDN);
			// Negative states and unknown SDNs are ignored.
			if (obj != null && AState >= 0)
			{
				obj.State = AState;
			}
		}

		public override void UpdateLicenseLimit(uint AEntitiesListID)
		{
			try
			{
				if (LicenseEntitiesListID == AEntitiesListID)
				{
					IBSubDevice DrvRootDev = Core.DeviceManager.GetDriverDevice(this.Port);
					IBLicenseManager mgr = (OwnerClass.Core as IBCore).LicenseManager;
					if (mgr != null)
					{
						mgr.ClearEntitiesList(LicenseEntitiesListID);
						if (fProtDrv != null)
						{
							// Devices of type 5 anywhere under the root are counted into
							// _licenseNeeded and their SDNs added to the entity list before the
							// license is requested; ReceiveLimit stores the granted count.
							List<IBSubDevice> devList = GetChildsRecursive(DrvRootDev, new int[] { 5 });
							if (devList != null)
							{
								_licenseNeeded = devList.Count;
								for (Int32 i = 0; i < devList.Count; i++)
									mgr.AddEntitiyToList(LicenseEntitiesListID, (UInt32)devList[i].SDN);
							}
							mgr.GetLicense(LicenseEntitiesListID);
						}
					}
				}
			}
			catch (System.Runtime.InteropServices.ExternalException ex)
			{
				Logs.ErrorEvent($"DrvSDN={Port} UpdateLicenseLimit Exception: {ex.Message} Source: {ex.Source}");
			}
		}

		public override void ReceiveLimit(uint aEntitiesListID, int aCount)
		{
			lock (fWaitRestoreMonitor)
			{
				if (aEntitiesListID == LicenseEntitiesListID)
				{
					_licenseReceived = aCount;
					OnConnectionStatusChanged();
				}
			}
		}

		/// <summary>
		/// Returns aChild first when its type is in aDevTypes, then the matches from each child in
		/// order, depth-first.
		/// </summary>
		public List<IBSubDevice> GetChildsRecursive(IBSubDevice aChild, Array aDevTypes)
		{
			List<IBSubDevice> resultList = new List<IBSubDevice>();
			if (Array.IndexOf(aDevTypes, aChild.DevType) != -1)
			{
				resultList.Add(aChild);
			}
			for (Int32 i = 0; i <= (aChild.Childs as IBUnknownList).Count - 1; i++)
			{
				IBSubDevice children = ((aChild.Childs as IBUnknownList)[i] as IBSubDevice);
				resultList.AddRange(GetChildsRecursive(children, aDevTypes));
			}
			return resultList;
		}
	}
}
