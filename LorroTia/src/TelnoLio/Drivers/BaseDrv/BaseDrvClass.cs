/*
 * Abstract base for a driver class in the host core. It keeps the core, the device manager taken
 * from it, and two lists: local device instances and network client instances. Subclasses add
 * objects with AddLocalDriver and AddNetDriver. The virtual members find objects in these lists by
 * Port, or by Port and Socket, for destroying, reloading and remote control. DoneDriverClass
 * releases everything at the end.
 */
using TelnoLio.Addons.NDebug.Common;
using TelnoLio.Drivers.BaseDrv;
using Jaldevan.Bastion.Com;
using System.Collections.Generic;
using System.Linq;
using TelnoLio.Bastion.IKDv2.Sources;

namespace TelnoLio.Drivers.BaseDrv
{
    public abstract class BaseDrvClass : IBCustomDeviceClass, IBaseDrvClass
    {
        IBCore FCore;
        IBDeviceManager FDeviceManager;
        /// <summary>
        /// Each driver class keeps its own name and ribbon name.
        /// </summary>
        string FDriverName = "";
        string FRibbonName = "";
        int FDriverID;
        uint FDriverCID;
        /// <summary>
        /// Local instances, matched by Port in ReloadConfig and in the subclass's message routing.
        /// </summary>
        List<IBCustomDevice> FLocalInstanceList;
        /// <summary>
        /// Network clients, matched by Port and Socket in DestroyClient and RemoteControlDevice.
        /// </summary>
        List<IBNetDriver> FNetInstanceList;

        public abstract IBNetDriver CreateClient(int aPort, int aSocket);
        public abstract void DrvWindows(int AAction);
        public abstract string GetHelpFileName();
        public abstract string GetNetActionListName(int aPort, int aSocket);
        public abstract void InitDriverClass();
        public abstract void OnDBConnectionLost();
        public abstract void OnDBConnectionRestore();
        public abstract void OnDrvServerConnectionLost(int aPort, int aSocket);
        public abstract void OnDrvServerConnectionRestore(int aPort, int aSocket);
        public abstract void ReceiveNetString(string aStr, int aId);
        public abstract void UpdateLicenseObject(int AObjectID, bool aFlag);

        protected BaseDrvClass() {
            FLocalInstanceList = new List<IBCustomDevice>();
            FNetInstanceList = new List<IBNetDriver>();
            FDriverCID = 0;
            LicDevType = 0;
            LicDevType2 = 0;
        }

        public IBDeviceManager DeviceManager => FDeviceManager;

        public string DriverName {
            get { return FDriverName; }
            set { FDriverName = value; }
        }

        public string RibbonName {
            get { return FRibbonName; }
            set { FRibbonName = value; }
        }

        public List<IBCustomDevice> LocalInstanceList => FLocalInstanceList;

        public List<IBNetDriver> NetInstanceList => FNetInstanceList;

        public void AddNetDriver(IBNetDriver aBNetDriver) {
            FNetInstanceList.Add(aBNetDriver);
        }

        public void AddLocalDriver(IBCustomDevice aBCustomDevice) {
            FLocalInstanceList.Add(aBCustomDevice);
        }

        /// <summary>
        /// The setter converts the incoming object to IBCore through a dynamic runtime conversion.
        /// The device manager is taken only from a non-null core, so setting null leaves the
        /// previous manager in place.
        /// </summary>
        public virtual object Core {
            get { return FCore; }
            set
            {
               
                FCore = ((IBCore)(dynamic)value);
                if (FCore!=null)
                    FDeviceManager = FCore.DeviceManager;
            }
        }
        
        public virtual int DRIVERID {
            get {
                return FDriverID; }

            set { FDriverID = value; }
        }

        public virtual object CreateInst(int aPort, int aSocket) {
            return null;
        }

        //Удалить интерфейс и инстанс сокета
        public virtual void DestroyClient(int aPort, int aSocket){

            if (FNetInstanceList!=null) {
                var inst = FNetInstanceList.FirstOrDefault(x => x.Port == aPort && x.Socket == aSocket);
                if (inst != null) {
                    inst.DestroyDone();
                    FNetInstanceList.Remove(inst);
                }
            }        
        }

        /// <summary>
        /// The lists are set to null, so LocalDrvCount, LocalDrv, OnUpdateDrvList, ReloadConfig and
        /// RemoteControlDevice throw NullReferenceException after this; it must be the last call on
        /// the object.
        /// </summary>
        public virtual void DoneDriverClass() {
            // Удалить все локальные интерфейсы
            if (FLocalInstanceList!=null) {
                FLocalInstanceList.Clear();
                FLocalInstanceList = null;
            }
            if (FNetInstanceList!=null) {
                FNetInstanceList.Clear();
                FNetInstanceList = null;
            }

            FDeviceManager = null;
            FCore = null;
        }

        /// <summary>
        /// Returns the DeviceNo of the first logical device whose DRIVERID equals this driver's id,
        /// or 0 when there is no manager, no list or no match.
        /// </summary>
        public virtual int GetDeviceNoForMenu() {
            if (FDeviceManager!=null) {
                
                    TelnoLio.Bastion.IKDv2.IBUnknownList LogicDevices = FDeviceManager.LogicDeviceList as TelnoLio.Bastion.IKDv2.IBUnknownList;
                    if (LogicDevices != null) {
                        for (var i = 0; i < LogicDevices.Count; i++) {
                            var virDev = LogicDevices[i] as IBSubDevice;
                            if (virDev.DRIVERID == FDriverID)
                                return virDev.DeviceNo;
                        }
                    }
                }

                return 0;
        }

        public virtual bool GetIsSingleDriverMenu() {
            return true;
        }

        public virtual void OnUpdateDrvList(ushort aDrvOperation, bool aNoReload) {
            // Each local instance must implement IBaseDrvInst; otherwise the cast yields null and
            // the call throws.
            FLocalInstanceList.ForEach(x => (x as IBaseDrvInst).OnUpdateDrvList(aDrvOperation, aNoReload));
        }

        /// <summary>
        /// -1 reloads every local instance; any other value reloads only those whose Port equals
        /// it, for example 5 reloads the instances on port 5. The license update then runs in both
        /// cases and needs a core to be set.
        /// </summary>
        public virtual void ReloadConfig(int aDeviceNo) {
            if (aDeviceNo == -1) 
                FLocalInstanceList.ForEach(x => (x as IBaseDrvInst).Reload());
            else 
                FLocalInstanceList.Where(y => y.Port == aDeviceNo).ToList().ForEach(x => (x as IBaseDrvInst).Reload());

            FCore.LicenseManager.UpdateDriversLicense(FDriverCID);

        }

        /// <summary>
        /// Resolves aDevice as a sub-device number, then finds the network client whose Port is
        /// that device's DeviceNo and whose Socket matches, and lets it perform the action. Returns
        /// false when the manager, the device or the client is missing.
        /// </summary>
        public virtual bool RemoteControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aAsource, string AParamValue) {
            if (FDeviceManager!=null) {

                    
                    IBSubDevice tempDev = FDeviceManager.GetSubDeviceBySdn(aDevice);

                    if (tempDev != null) {
                        IBNetDriver instance = FNetInstanceList.FirstOrDefault(x => x.Port == tempDev.DeviceNo && x.Socket == tempDev.Socket);
                        
                        if (instance != null) {
                            return instance.ControlDevice(aDevice, aDevType, aActionCode, aUserName, aAsource, AParamValue);

                        }
                    }

                }
            return false;
        }

        public uint DriverCID {
            get { return FDriverCID; }
            set { FDriverCID = value; }
        }

        public int LicDevType {
            get; set;
        }

        public int LicDevType2
        {
            get; set;
        }

        public int LocalDrvCount => FLocalInstanceList.Count;

        /// <summary>
        /// Index range check: with two instances, 0 and 1 return entries, while 2 or -1 return null
        /// instead of throwing.
        /// </summary>
        public IBCustomDevice LocalDrv(int index) {
            if (index <= FLocalInstanceList.Count - 1 && index >= 0)
                return FLocalInstanceList[index];

            return null;
        }
    }
}
