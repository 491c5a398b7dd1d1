// Stand-in for the Bastion host's type library: the host interfaces that the driver and the
// configurator call and that LorroTia does not declare. Only the members the code calls;
// their GUIDs and vtable order are not known, so these are plain interfaces.
using System;
using System.Collections.Generic;

namespace Jaldevan.Bastion.Com
{
    public interface IBSubDevice
    {
        int SDN { get; }
        int DevType { get; set; }
        string Name { get; set; }
        int Address { get; set; }
        IBSubDevice ParentDevice { get; set; }
        IBSubDevice DriverDevice { get; }
        bool IsActive { get; }
        bool Visible { set; }
        int State { set; }
        int DRIVERID { get; }
        int DeviceNo { get; }
        int Socket { get; }
        object SpecificParams { get; }
        dynamic Childs { get; }
        IBSubDevice AddChild(int ADevType, bool AFlag);
        void RemoveChild(IBSubDevice AChild);
        object GetGroupChilds(int AGroupID);
        void AddGroupChild(int AGroupID, IBSubDevice AChild);
        void RemoveGroupChild(int AGroupID, IBSubDevice AChild);
    }

    public interface IBSpecificParams
    {
        string ReadStr(string AName, string ADefault = "");
        void WriteStr(string AName, string AValue);
        void Reset();
        void BeginUpdate();
        void EndUpdate();
    }

    public interface IBMsgRecord
    {
        DateTime Time { set; }
        IBState State { set; }
    }

    public interface IBState
    {
    }

    public interface IBNetManager
    {
        void BroadcastMessage(string AMsg, int ADriverID, int AHostNo, bool AFlag);
        void SendMessage(string AMsg, int ASocket, int ADriverID, int APort);
    }

    public interface IBDBManager
    {
        bool IsDBConnected { get; }
    }

    public interface IBAppEnviron
    {
        bool HaveModalForm { set; }
    }
}

namespace TelnoLio.Bastion.IKDv2.Sources
{
    using Jaldevan.Bastion.Com;

    public interface IBCore3
    {
        IBNetManager NetManager { get; }
        IBLockManager LockManager { get; }
    }

    public interface IBCore4
    {
        bool IsDriverHost();
    }

    public interface IBLockManager
    {
        bool LockEx(string ALockXml, out int ALockId, out string AMessage);
        void Unlock(int ALockId);
    }
}

namespace TelnoLio.Bastion.IKDv2
{
    public interface IBUnknownList
    {
        int Count { get; }
        dynamic this[int AIndex] { get; }
        void Add(object AItem);
    }

    public interface IBDeviceManager2
    {
        IBUnknownList CloneLogicDevices(IBUnknownList ALogicDevices, Devices.CloneFlags AFlags);
    }

    public interface IBCore2
    {
        OPSGroup.Config.IBOPSGroupConfig OPSGroupConfig { get; }
    }
}

namespace TelnoLio.Bastion.IKDv2.Devices
{
    [Flags]
    public enum CloneFlags
    {
        CloneNoClient = 1,
        CloneNoTlx = 2
    }
}

namespace TelnoLio.Bastion.IKDv2.Utils
{
    /// <summary>
    /// Список объектов ядра
    /// </summary>
    public class UnknownList : List<object>, IBUnknownList
    {
        dynamic IBUnknownList.this[int AIndex] => this[AIndex];
    }
}

namespace TelnoLio.Bastion.IKDv2.OPSGroup.Config
{
    using Jaldevan.Bastion.Com;

    public interface IBOPSGroupConfig
    {
        IBHWOPSGroupInfo GetDriverInstHWGroupInfo(int ADeviceNo);
    }

    public interface IBHWOPSGroupInfo
    {
        IBHWOPSGroupList HWOPSGroupList { get; }
    }

    public interface IBHWOPSGroupList
    {
        int Count { get; }
        IBHWOPSGroup this[int AIndex] { get; }
        IBHWOPSGroup Add(int AAddress, bool ACanModify);
        void DeleteGroup(IBHWOPSGroup AGroup);
    }

    public interface IBHWOPSGroup
    {
        int Address { get; }
        string Name { get; set; }
        bool CanModify { get; }
        IBHWOPSGroupDeviceInfoList DeviceInfoList { get; }
    }

    public interface IBHWOPSGroupDeviceInfoList
    {
        int Count { get; }
        IBHWOPSGroupDeviceInfo this[int AIndex] { get; }
        void Add(IBSubDevice ADevice, bool ACanDisarm);
        void Clear();
    }

    public interface IBHWOPSGroupDeviceInfo
    {
        IBSubDevice Device { get; }
        bool CanDisarm { get; }
    }
}
