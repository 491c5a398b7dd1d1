/*
 * Abstract base for driver instances hosted by the Bastion core through `IBCustomDevice`. The core
 * calls `CreateInit` first, which stores the port, socket and owner class and takes the core from
 * the owner. Every later call that uses `Core` depends on that step. Optional interface methods
 * get permissive defaults, while operational ones stay abstract. `UpdateLicenseLimit` rebuilds the
 * license entity list from the devices under this driver's port, and `DestroyDone` unregisters
 * that list and drops the references. `GetChildDeviceList` gathers children at a chosen depth,
 * optionally filtered by type.
 */
using BastionCommonConst;
using TelnoLio.Addons.NDebug.Common;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.Utils;
using Jaldevan.Bastion.Com;
using System;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using System.Runtime.CompilerServices;

namespace TelnoLio.Drivers.BaseDrv
{
    /// <summary> Базовая реализация драйвера-обработчика (IBCustomDevice). </summary>
    public abstract class BaseDrvInst : IBCustomDevice, IBaseDrvInst
    {
        int FPort;
        int FSocket;
        IBCustomDeviceClass FOwnerDriverClass;
        /// <summary>
        /// Null until `CreateInit` runs, or when the owner's `Core` is not an `IBCore`.
        /// `DestroyDone` and `UpdateLicenseLimit` dereference it without a check.
        /// </summary>
        IBCore FCore;
        /// <summary>
        /// Each instance keeps its own driver name and ribbon name.
        /// </summary>
        string FDriverName = "";
        string FRibbonName = "";
        /// <summary>
        /// The license entity list this instance fills and unregisters. It is set from outside
        /// through `LicenseEntitiesListID`.
        /// </summary>
        uint FLicenseEntitiesListID;

        public abstract bool ControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aAsource, string AParamValue);
        public abstract void OnReloadGlobals();
        public abstract void Wait();
        public abstract void Restore();
        public abstract void SetDate(DateTime aDate);
        public abstract void Synchronize();
        public abstract void ReceiveLimit(uint aEntitiesListId, int aCount);
        /// <summary>
        /// Subclasses must call this from `OnUpdateDrvList`, according to the summary below.
        /// </summary>
        public abstract void Reload();

        /// <summary> Редактирование "копии" драйвера при его сохранении пользователем. В реализации обязательно вызывать <see cref="Reload"/>. </summary>
        /// <param name="aDrvOperation">Код операции, который нужно выполнить, например: TDrvOperationConst.drvCtrlDrvFormSubmit</param>
        /// <param name="aNoReload">Флаг перезагрузки, в случае, если в редакторе была нажата кнопка "Выполнить", то значение = сnSuccessNoReload </param>
        public abstract void OnUpdateDrvList(ushort aDrvOperation, bool aNoReload);

        public virtual string GetActionListName()
        {
            // Returns an empty string unless `RibbonName` has been assigned.
            return FRibbonName;
        }

        public virtual bool DeletePort(int aPort, int aSocketNo)
        {
            return true;
        }

        /// <summary>
        /// Allows every command unless a subclass overrides this.
        /// </summary>
        public virtual bool CanControlDevice(int aDeviceNo, int aActionCode, string AParams)
        {
            return true;
        }

        public virtual sbyte GetDeviceState(int aDevice)
        {
            return TBastionDevStates.pstUnknown;
        }

        public virtual void DestroyDone()
        {
            // Must run while `FCore` is still set. After this the instance no longer holds the
            // core or its owner class.
            FCore.LicenseManager.UnRegisterModule(FLicenseEntitiesListID); //снимаем регистрацию лицензии

            FOwnerDriverClass = null;
            FCore = null;
        }

        public string DriverName
        {
            get { return FDriverName; }
            set { FDriverName = value; }
        }

        public string RibbonName
        {
            get { return FRibbonName; }
            set { FRibbonName = value; }
        }

        public IBCore Core
        {
            get { return FCore; }
            set { FCore = value; }
        }

        public uint LicenseEntitiesListID
        {
            get { return FLicenseEntitiesListID; }
            set { FLicenseEntitiesListID = value; }
        }


        #region реализация IBCustomDevice

        public int Port
        {
            get { return FPort; }
            set { FPort = value; }
        }

        public int Socket
        {
            get { return FSocket; }
            set { FSocket = value; }
        }

        public IBCustomDeviceClass OwnerClass
        {
            get { return FOwnerDriverClass; }
            set { FOwnerDriverClass = value; }
        }

        /// <summary>
        /// Explicit implementation, so it can only be called through the interface. If
        /// `aDriverClass` is not an `IBCustomDeviceClass`, both the owner and the core become null.
        /// </summary>
        void IBCustomDevice.CreateInit(int aPort, int aSocket, [MarshalAs(UnmanagedType.IUnknown)] object aDriverClass)
        {
            FPort = aPort;
            FSocket = aSocket;
            FOwnerDriverClass = aDriverClass as IBCustomDeviceClass;
            FCore = FOwnerDriverClass?.Core as IBCore;
        }

        public virtual bool UpdatePort(int aPort, int aSocketNo)
        {
            return true;
        }

        #endregion реализация IBCustomDevice

        //Выбор дочерних элементов конкретного типа или любого, на любой глубине
        public IBUnknownList GetChildDeviceList(IBSubDevice ADevice, int AChildDevType = -1, byte ALevel = 0)
        {
            // `GetChildDeviceList` returns a new list on every call. Devices are appended in tree
            // order.
            IBUnknownList lResult = new UnknownList();
            RecurseFillChildList(ADevice, AChildDevType, ALevel, ref lResult);
            return lResult;
        }

        void RecurseFillChildList(IBSubDevice ADevice, int AChildDevType, int ALevel, ref IBUnknownList AResultList)
        {
            // `ALevel` counts generations below `ADevice`. A value of 0 or 1 takes direct
            // children. A value of 2 takes grandchildren: it recurses once with 1 into each child.
            // Only the final generation is filtered and collected.
            if (ALevel > 1)
            {
                IBUnknownList lDeviceList = (IBUnknownList)ADevice.Childs;
                for (int i = 0; i < lDeviceList.Count; i++)
                {
                    RecurseFillChildList((IBSubDevice)lDeviceList[i], AChildDevType, ALevel - 1, ref AResultList);
                }
            }
            else
            {
                IBUnknownList lDeviceList = (IBUnknownList)ADevice.Childs;
                for (int i = 0; i < lDeviceList.Count; i++)
                {
                    IBSubDevice lDev = lDeviceList[i] as IBSubDevice;

                    // -1 is the "any type" marker, so every child at that level is added.
                    if (AChildDevType == -1)
                        AResultList.Add(lDev);
                    else
                    {
                        if (lDev.DevType == AChildDevType)
                            AResultList.Add(lDev);
                    }
                }
            }
        }

        public virtual void UpdateLicenseLimit(uint aEntitiesListId)
        {
            // Empties the list first, so devices removed since the last call do not keep licenses.
            FCore.LicenseManager.ClearEntitiesList(FLicenseEntitiesListID);

            // If no driver device exists for this port, the list stays empty and no license is
            // requested.
            IBSubDevice lDrvDevice = FCore.DeviceManager.GetDriverDevice(FPort);

            if (lDrvDevice != null)
            {
                // привязка объектов драйвера к драйверу у которого лицензия
                System.Collections.Generic.List<IBSubDevice> lChilds = BaseDrvCommon.GetChildsRecursive(lDrvDevice, new int[] { (FOwnerDriverClass as IBaseDrvClass).LicDevType });
                // привязка объектов подключенных драйверов к драйверу у которого лицензия
                System.Collections.Generic.List<IBSubDevice> lChilds2 = BaseDrvCommon.GetChildsRecursive(lDrvDevice, new int[] { (FOwnerDriverClass as IBaseDrvClass).LicDevType2 });

                foreach (IBSubDevice lChild in lChilds)
                {
                    // A device whose type equals both `LicDevType` and `LicDevType2` is added once
                    // in each loop.
                    FCore.LicenseManager.AddEntitiyToList(FLicenseEntitiesListID, (uint)lChild.SDN);

                }

                foreach (IBSubDevice lChild in lChilds2)
                {
                    FCore.LicenseManager.AddEntitiyToList(FLicenseEntitiesListID, (uint)lChild.SDN);
                }

                // Requested only after the list is complete. The license manager then reports back
                // through `ReceiveLimit`.
                FCore.LicenseManager.GetLicense(FLicenseEntitiesListID);
            }
        }
    }
}
