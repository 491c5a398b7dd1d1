// Stand-in for the Bastion host program: a device of its database (not the real host).
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldevan.Bastion.Com;
using TelnoLio.Bastion.IKDv2.Utils;

namespace Bastion.Core
{
    public class TSpecificParams : IBSpecificParams
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string ReadStr(string AName, string ADefault = "") => Values.TryGetValue(AName, out string LValue) ? LValue : ADefault;
        public void WriteStr(string AName, string AValue) => Values[AName] = AValue;
        public void Reset() => Values.Clear();
        public void BeginUpdate() { }
        public void EndUpdate() { }
    }

    public class TSubDevice : IBSubDevice, IBSubDeviceExtendedState
    {
        public readonly List<TSubDevice> Children = new List<TSubDevice>();
        public readonly Dictionary<int, List<IBSubDevice>> Groups = new Dictionary<int, List<IBSubDevice>>();
        public readonly TSpecificParams Params = new TSpecificParams();
        public THWOPSGroupInfo OPSGroups = new THWOPSGroupInfo();
        private TSubDevice FParent;
        private int FDriverID, FDeviceNo, FSocket;

        public int SDN { get; set; } = -1;
        public int DevType { get; set; }
        public string Name { get; set; } = "";
        public int Address { get; set; }
        public bool IsActive { get; set; } = true;
        public bool Visible { get; set; } = true;
        private int FState;
        public int State { get => FState; set { FState = value; TBastionCore.Output($"state SDN={SDN} State={value}"); } }

        public TSubDevice(int ADriverID = 0, int ADeviceNo = 0, int ASocket = 0)
        {
            FDriverID = ADriverID;
            FDeviceNo = ADeviceNo;
            FSocket = ASocket;
        }

        /// <summary>Есть ли связь драйвера с его сервером (стенд считает, что есть)</summary>
        public bool IsServerConnected { get; set; } = true;

        public IBState AddState(int AStateCode, DateTime AStateTime) => new TState { Code = AStateCode, Time = AStateTime };

        public IBSubDevice ParentDevice
        {
            get => FParent;
            set
            {
                FParent?.Children.Remove(this);
                FParent = (TSubDevice)value;
                FParent?.Children.Add(this);
            }
        }

        public TSubDevice Driver => FParent == null ? this : FParent.Driver;
        public IBSubDevice DriverDevice => Driver;
        public int DRIVERID => Driver.FDriverID;
        public int DeviceNo => Driver.FDeviceNo;
        public int Socket => Driver.FSocket;
        public object SpecificParams => Params;
        public dynamic Childs => ToList(Children);

        public IBSubDevice AddChild(int ADevType, bool AFlag)
        {
            return new TSubDevice { DevType = ADevType, ParentDevice = this };
        }

        public void RemoveChild(IBSubDevice AChild)
        {
            if (Children.Contains(AChild)) AChild.ParentDevice = null;
        }

        public object GetGroupChilds(int AGroupID) => ToList(Group(AGroupID));
        public void AddGroupChild(int AGroupID, IBSubDevice AChild) => Group(AGroupID).Add(AChild);
        public void RemoveGroupChild(int AGroupID, IBSubDevice AChild) => Group(AGroupID).Remove(AChild);

        private List<IBSubDevice> Group(int AGroupID)
        {
            if (!Groups.TryGetValue(AGroupID, out List<IBSubDevice> LGroup)) Groups[AGroupID] = LGroup = new List<IBSubDevice>();
            return LGroup;
        }

        public static UnknownList ToList<T>(IEnumerable<T> AItems)
        {
            UnknownList LList = new UnknownList();
            LList.AddRange(AItems.Cast<object>());
            return LList;
        }

        public IEnumerable<TSubDevice> All()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.All()));
        }

        /// <summary>
        /// Копия устройства со всеми дочерними; члены групп внутри дерева переносятся на копии.
        /// </summary>
        public TSubDevice Clone()
        {
            Dictionary<TSubDevice, TSubDevice> LMap = new Dictionary<TSubDevice, TSubDevice>();
            TSubDevice LClone = Copy(LMap);
            foreach (KeyValuePair<TSubDevice, TSubDevice> LPair in LMap)
                foreach (KeyValuePair<int, List<IBSubDevice>> LGroup in LPair.Key.Groups)
                    LPair.Value.Groups[LGroup.Key] = LGroup.Value.Select(d => d is TSubDevice t && LMap.ContainsKey(t) ? LMap[t] : d).ToList();
            LClone.OPSGroups = OPSGroups;
            return LClone;
        }

        private TSubDevice Copy(Dictionary<TSubDevice, TSubDevice> AMap)
        {
            TSubDevice LCopy = new TSubDevice(FDriverID, FDeviceNo, FSocket) { SDN = SDN, DevType = DevType, Name = Name, Address = Address, IsActive = IsActive, Visible = Visible, FState = FState };
            foreach (KeyValuePair<string, string> LParam in Params.Values) LCopy.Params.Values[LParam.Key] = LParam.Value;
            AMap[this] = LCopy;
            foreach (TSubDevice LChild in Children) LChild.Copy(AMap).ParentDevice = LCopy;
            return LCopy;
        }
    }
}
