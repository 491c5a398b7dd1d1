// Stand-in for the Bastion host program: the hardware security groups (ГУО) of a driver instance.
using System.Collections.Generic;
using Jaldevan.Bastion.Com;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;

namespace Bastion.Core
{
    public class THWOPSGroupInfo : IBHWOPSGroupInfo, IBHWOPSGroupList
    {
        public readonly List<THWOPSGroup> Groups = new List<THWOPSGroup>();

        public IBHWOPSGroupList HWOPSGroupList => this;
        public int Count => Groups.Count;
        public IBHWOPSGroup this[int AIndex] => Groups[AIndex];

        public IBHWOPSGroup Add(int AAddress, bool ACanModify)
        {
            THWOPSGroup LGroup = new THWOPSGroup { Address = AAddress, CanModify = ACanModify };
            Groups.Add(LGroup);
            return LGroup;
        }

        public void DeleteGroup(IBHWOPSGroup AGroup) => Groups.Remove((THWOPSGroup)AGroup);
    }

    public class THWOPSGroup : IBHWOPSGroup, IBHWOPSGroupDeviceInfoList
    {
        public readonly List<THWOPSGroupDeviceInfo> Devices = new List<THWOPSGroupDeviceInfo>();

        public int Address { get; set; }
        public string Name { get; set; } = "";
        public bool CanModify { get; set; }
        public IBHWOPSGroupDeviceInfoList DeviceInfoList => this;
        public int Count => Devices.Count;
        public IBHWOPSGroupDeviceInfo this[int AIndex] => Devices[AIndex];
        public void Add(IBSubDevice ADevice, bool ACanDisarm) => Devices.Add(new THWOPSGroupDeviceInfo { Device = ADevice, CanDisarm = ACanDisarm });
        public void Clear() => Devices.Clear();
    }

    public class THWOPSGroupDeviceInfo : IBHWOPSGroupDeviceInfo
    {
        public IBSubDevice Device { get; set; }
        public bool CanDisarm { get; set; }
    }
}
