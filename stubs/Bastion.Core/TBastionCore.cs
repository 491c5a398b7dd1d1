// Stand-in for the Bastion host program's core (not the real host): the device manager and its
// database in an XML file, the event, network, licence (always refuses) and lock managers, the
// security groups of the driver instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jaldevan.Bastion.Com;
using TelnoLio.Bastion.IKDv2;
using TelnoLio.Bastion.IKDv2.Devices;
using TelnoLio.Bastion.IKDv2.OPSGroup.Config;
using TelnoLio.Bastion.IKDv2.Sources;

namespace Bastion.Core
{
    public class TBastionCore : IBCore, IBCore2, IBCore3, IBCore4, IBDBManager, IBAppEnviron, IBLockManager, IBOPSGroupConfig
    {
        /// <summary>Куда ядро пишет то, что ему передаёт драйвер</summary>
        public static Action<string> Output = Console.WriteLine;

        public readonly TDeviceManager Devices;
        public readonly TNetManager Net = new TNetManager();
        public readonly TLicenseManager Licenses = new TLicenseManager();
        public bool DriverHost = true;
        public bool DBConnected = true;
        public bool ModalForm;
        private readonly Dictionary<int, string> FLocks = new Dictionary<int, string>();
        private int FLastLockId;

        public TBastionCore(TDeviceManager ADevices)
        {
            Devices = ADevices;
        }

        public IBDeviceManager DeviceManager => Devices;
        public IBEventManager EventManager { get; } = new TEventManager();
        public IBNetManager NetManager => Net;
        public IBLicenseManager LicenseManager => Licenses;
        public IBDBManager DBManager => this;
        public IBAppEnviron AppEnviron => this;
        public IBLockManager LockManager => this;
        public IBOPSGroupConfig OPSGroupConfig => this;
        public bool IsDBConnected => DBConnected;
        public bool HaveModalForm { set => ModalForm = value; }
        public bool IsDriverHost() => DriverHost;

        /// <summary>
        /// Блокировка: отказ, пока та же блокировка взята
        /// </summary>
        public bool LockEx(string ALockXml, out int ALockId, out string AMessage)
        {
            ALockId = 0;
            AMessage = "";
            if (FLocks.ContainsValue(ALockXml))
            {
                AMessage = "Объект заблокирован другим пользователем";
                return false;
            }
            ALockId = ++FLastLockId;
            FLocks[ALockId] = ALockXml;
            return true;
        }

        public void Unlock(int ALockId) => FLocks.Remove(ALockId);

        public IBHWOPSGroupInfo GetDriverInstHWGroupInfo(int ADeviceNo)
        {
            return Devices.Drivers.First(d => d.DeviceNo == ADeviceNo).OPSGroups;
        }
    }

    public class TDeviceManager : IBDeviceManager, IBDeviceManager2
    {
        public readonly List<TSubDevice> Drivers = new List<TSubDevice>();
        /// <summary>Вызывается на ReloadAllConfigByDriverID</summary>
        public Action<int> ReloadRequested;
        private readonly string FPath;

        public TDeviceManager(string APath)
        {
            FPath = APath;
            List<XElement> LElements = XDocument.Load(APath).Root.Elements("Device").ToList();
            foreach (XElement LDevice in LElements)
                Drivers.Add(Load(LDevice, null));
            for (int i = 0; i < Drivers.Count; i++)
                LoadLinks(Drivers[i], LElements[i]);
        }

        private IEnumerable<TSubDevice> AllDevices => Drivers.SelectMany(d => d.All());

        public IBSubDevice GetSubDeviceBySdn(int ASDN) => AllDevices.FirstOrDefault(d => d.SDN == ASDN);
        public IBSubDevice GetDriverDevice(int APort) => Drivers.FirstOrDefault(d => d.DeviceNo == APort);
        public object LogicDeviceList => TSubDevice.ToList(Drivers);
        public object LogicDeviceListByDriverID(int ADriverId) => TSubDevice.ToList(Drivers.Where(d => d.DRIVERID == ADriverId));
        public void ReloadAllConfigByDriverID(int ADriverId, bool ALocalCall) => ReloadRequested?.Invoke(ADriverId);

        public IBUnknownList CloneLogicDevices(IBUnknownList ALogicDevices, CloneFlags AFlags)
        {
            return TSubDevice.ToList(Enumerable.Range(0, ALogicDevices.Count).Select(i => ((TSubDevice)ALogicDevices[i]).Clone()));
        }

        /// <summary>
        /// Записывает устройство драйвера (или копию, изменённую в конфигураторе) в базу и в файл;
        /// новые устройства получают SDN.
        /// </summary>
        public void SaveSubDevice(IBSubDevice ASubDev)
        {
            TSubDevice LDriver = ((TSubDevice)ASubDev).Driver;
            int LNextSdn = AllDevices.Concat(LDriver.All()).Max(d => d.SDN) + 1;
            foreach (TSubDevice LDevice in LDriver.All().Where(d => d.SDN == -1)) LDevice.SDN = LNextSdn++;
            int LIndex = Drivers.FindIndex(d => d.SDN == LDriver.SDN);
            if (Drivers[LIndex] != LDriver) Drivers[LIndex] = LDriver.Clone();
            Save();
        }

        public void Save()
        {
            new XDocument(new XElement("Devices", Drivers.Select(Store))).Save(FPath);
        }

        private static XElement Store(TSubDevice ADevice)
        {
            XElement LElement = new XElement("Device", new XAttribute("SDN", ADevice.SDN), new XAttribute("DevType", ADevice.DevType),
                new XAttribute("Name", ADevice.Name), new XAttribute("Address", ADevice.Address), new XAttribute("IsActive", ADevice.IsActive));
            if (ADevice.ParentDevice == null)
                LElement.Add(new XAttribute("DRIVERID", ADevice.DRIVERID), new XAttribute("DeviceNo", ADevice.DeviceNo), new XAttribute("Socket", ADevice.Socket));
            LElement.Add(ADevice.Params.Values.Select(p => new XElement("Param", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value))));
            LElement.Add(ADevice.Groups.Select(g => new XElement("Group", new XAttribute("ID", g.Key), string.Join(",", g.Value.Select(d => d.SDN)))));
            LElement.Add(ADevice.OPSGroups.Groups.Select(g => new XElement("OPSGroup", new XAttribute("Address", g.Address), new XAttribute("Name", g.Name), new XAttribute("CanModify", g.CanModify),
                    g.Devices.Select(i => new XElement("Member", new XAttribute("SDN", i.Device.SDN), new XAttribute("CanDisarm", i.CanDisarm))))));
            LElement.Add(ADevice.Children.Select(Store));
            return LElement;
        }

        private static TSubDevice Load(XElement AElement, TSubDevice AParent)
        {
            TSubDevice LDevice = new TSubDevice((int?)AElement.Attribute("DRIVERID") ?? 0, (int?)AElement.Attribute("DeviceNo") ?? 0, (int?)AElement.Attribute("Socket") ?? 0)
            {
                SDN = (int)AElement.Attribute("SDN"),
                DevType = (int)AElement.Attribute("DevType"),
                Name = (string)AElement.Attribute("Name"),
                Address = (int)AElement.Attribute("Address"),
                IsActive = (bool?)AElement.Attribute("IsActive") ?? true,
                ParentDevice = AParent
            };
            foreach (XElement LParam in AElement.Elements("Param")) LDevice.Params.Values[(string)LParam.Attribute("Name")] = (string)LParam.Attribute("Value");
            foreach (XElement LChild in AElement.Elements("Device")) Load(LChild, LDevice);
            return LDevice;
        }

        /// <summary>
        /// Группы и группы ГУО ссылаются на устройства по SDN, поэтому читаются после дерева.
        /// </summary>
        private void LoadLinks(TSubDevice ADevice, XElement AElement)
        {
            foreach (XElement LGroup in AElement.Elements("Group"))
                foreach (string LSdn in ((string)LGroup).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    ADevice.AddGroupChild((int)LGroup.Attribute("ID"), GetSubDeviceBySdn(int.Parse(LSdn)));
            foreach (XElement LOPSGroup in AElement.Elements("OPSGroup"))
            {
                THWOPSGroup LGroup = (THWOPSGroup)ADevice.OPSGroups.HWOPSGroupList.Add((int)LOPSGroup.Attribute("Address"), (bool)LOPSGroup.Attribute("CanModify"));
                LGroup.Name = (string)LOPSGroup.Attribute("Name");
                foreach (XElement LMember in LOPSGroup.Elements("Member"))
                    LGroup.DeviceInfoList.Add(GetSubDeviceBySdn((int)LMember.Attribute("SDN")), (bool)LMember.Attribute("CanDisarm"));
            }
            for (int i = 0; i < ADevice.Children.Count; i++)
                LoadLinks(ADevice.Children[i], AElement.Elements("Device").ElementAt(i));
        }
    }

    public class TEventManager : IBEventManager
    {
        public IBMsgRecord CreateMessage(int ASDN, int AMessageCode) => new TMsgRecord { SDN = ASDN, Code = AMessageCode };

        public void ProcessMessage(IBMsgRecord AMsgRecord)
        {
            TMsgRecord LRecord = (TMsgRecord)AMsgRecord;
            TBastionCore.Output($"event SDN={LRecord.SDN} Code={LRecord.Code} Time={LRecord.Time:yyyy-MM-dd HH:mm:ss} State={(LRecord.State as TState)?.Code}");
        }
    }

    public class TMsgRecord : IBMsgRecord
    {
        public int SDN, Code;
        public DateTime Time { get; set; }
        public IBState State { get; set; }
    }

    public class TState : IBState
    {
        public int Code;
        public DateTime Time;
    }

    public class TNetManager : IBNetManager
    {
        /// <summary>Передача сообщения другой стороне сети Бастиона: (сообщение, порт экземпляра или -1 для всех)</summary>
        public Action<string, int> Deliver;

        public void BroadcastMessage(string AMsg, int ADriverID, int AHostNo, bool AFlag) => Deliver?.Invoke(AMsg, -1);
        public void SendMessage(string AMsg, int ASocket, int ADriverID, int APort) => Deliver?.Invoke(AMsg, APort);
    }

    /// <summary>
    /// Менеджер лицензий: считает запрошенные устройства и не выдаёт ни одного.
    /// </summary>
    public class TLicenseManager : IBLicenseManager
    {
        public readonly Dictionary<uint, List<uint>> Lists = new Dictionary<uint, List<uint>>();
        /// <summary>Вызывается на UpdateDriversLicense: (ID лицензии)</summary>
        public Action<uint> UpdateRequested;
        private uint FLastId;

        public uint RegisterModule(uint ALicenseId, uint ADeviceNo)
        {
            Lists[++FLastId] = new List<uint>();
            return FLastId;
        }

        public void UnRegisterModule(uint AListId) => Lists.Remove(AListId);
        public void ClearEntitiesList(uint AListId) => Lists[AListId] = new List<uint>();
        public void AddEntitiyToList(uint AListId, uint AEntity) => Lists[AListId].Add(AEntity);
        public void GetLicense(uint AListId) => TBastionCore.Output($"licence: {Lists[AListId].Count} devices asked for, none granted");
        public void UpdateDriversLicense(uint ALicenseId) => UpdateRequested?.Invoke(ALicenseId);
    }
}
