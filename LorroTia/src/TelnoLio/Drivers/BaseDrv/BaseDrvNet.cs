/*
 * Abstract base for network drivers that implement `IBNetDriver`. `CreateInit` records the port,
 * socket and owner class. `DestroyDone` clears only the owner reference. Subclasses supply license
 * handling and device control.
 */
using Jaldevan.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
	/// <summary> Базовая реализация сетевого драйвера. </summary>
	public abstract class BaseDrvNet : IBNetDriver
	{
		/// <summary>
		/// Base for network drivers. Each instance keeps its own driver name.
		/// </summary>
		string FDriverName = "";
		int FPort;
		int FSocket;
        IBCustomDeviceClass FOwnerDriverClass;

		public string DriverName { get => FDriverName; set => FDriverName = value; }
		public int Port => FPort;
		public int Socket => FSocket;
        public IBCustomDeviceClass OwnerClass => FOwnerDriverClass;

		public abstract void ReceiveLimit(int AModuleCID, int aCount);
		public abstract bool ControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aAsource, string AParamValue);
		public abstract void UpdateLicenseObject(int AObjectID, bool aFlag);

		public void CreateInit(int aPort, int aSocket, object aDriverClass)
		{
			FPort = aPort;
			FSocket = aSocket;
			// Becomes null when the passed object is not an `IBCustomDeviceClass`.
			FOwnerDriverClass = aDriverClass as IBCustomDeviceClass;
		}

		public void DestroyDone()
		{
			// Port and socket stay set after destruction; only the owner reference is dropped.
			FOwnerDriverClass = null;
		}
	}
}
