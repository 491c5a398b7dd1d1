/*
 * Tests the driver's host side without the UI: its info and registration, the class that creates
 * and destroys instances, and Reload. Reload reads connection settings and devices from the
 * database and converts old-format trees. NewHost copies a seed XML to a temporary file, so each
 * test edits its own database. Protocol reads an instance's private protocol object by reflection,
 * and MonitoringTests and ConfigSyncTests use it as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Bastion.Core;
using Bastion.Host;
using BastionCommonConst;
using Jaldevan.Bastion.Com;
using LorroTia;
using Microsoft.Win32;
using QuaviRen;
using TelnoLio.Drivers.BaseDrv;
using Xunit;

namespace Zarya.Tests
{
    public class DriverTests
    {
        public static TBastionHost NewHost(string ADatabase = "Seed.xml")
        {
            // Each host gets its own copy, so tests that write params or convert the tree leave
            // the seed file untouched.
            string LPath = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADatabase), LPath, true);
            return new TBastionHost(LPath, typeof(ZaryaInfo).Assembly);
        }

        public static QuaviRenProtocol Protocol(IBCustomDevice AInstance)
        {
            // The private fProtDrv field holds the connection data and device list that the tests
            // check.
            return (QuaviRenProtocol)typeof(TZaryaInt).GetField("fProtDrv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AInstance);
        }

        [Fact]
        public void Info_DescribesTheDriverAndRegistersItsCategory()
        {
            var LHost = NewHost();
            Assert.Equal(258, LHost.Info.DRIVERID);
            Assert.Equal("1.0.4", LHost.Info.Version());
            Assert.IsType<ZaryaClass>(LHost.HostClass);
            // The history lists the versions after the one given: "-1" gives all of them, and 0.9,
            // which is not in the list, gives none.
            Assert.Equal(new[] { "1.0.1", "1.0.2", "1.0.4" }, (string[])LHost.Info.GetVersionsHistory("-1"));
            Assert.Equal(new[] { "1.0.4" }, (string[])LHost.Info.GetVersionsHistory("1.0.2"));
            Assert.Empty((string[])LHost.Info.GetVersionsHistory("0.9"));

            // Registering writes the category under the class's CLSID, and unregistering removes
            // the whole Implemented Categories key.
            string LKey = "CLSID\\" + typeof(ZaryaClass).GUID.ToString("B") + "\\Implemented Categories";
            BaseDrvInfo.OnRegister(typeof(ZaryaClass));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(LKey + "\\" + typeof(IBCustomDeviceClass).GUID.ToString("B")));
            BaseDrvInfo.OnUnRegister(typeof(ZaryaClass));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(LKey));

            // Installed in a folder whose name holds a brace, the driver still looks for its scripts.
            string LDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "{" + Guid.NewGuid() + "}")).FullName;
            File.Copy(typeof(ZaryaInfo).Assembly.Location, Path.Combine(LDir, "LorroTia.dll"));
            // Loading by file gives a copy located in the braced folder; asking it for the 1.0.4
            // script must return an empty string and not throw.
            var LInstalled = (IBDriverInfo2)Activator.CreateInstance(Assembly.LoadFile(Path.Combine(LDir, "LorroTia.dll")).GetType("LorroTia.ZaryaInfo"));
            Assert.Equal("", LInstalled.GetScriptForVersion("1.0.4"));
        }

        [Fact]
        public void DriverClass_CreatesRoutesReloadsAndDestroysInstances()
        {
            var LHost = NewHost();
            var LHostClass = (ZaryaClass)LHost.HostClass;
            var LStationClass = (ZaryaClass)LHost.StationClass;
            // The host class holds the single local instance; the station's one network instance
            // uses port 1, which equals the device number for the menu.
            Assert.Same(LHost.Instances.Single(), LHostClass.LocalInstanceList.Single());
            Assert.Equal(1, LStationClass.NetInstanceList.Single().Port);
            Assert.Equal(1, LHostClass.GetDeviceNoForMenu());

            // Reloading for device 2 leaves this instance's list empty; reloading for 1 fills it
            // again with the seed's 16 devices.
            LHostClass.ReloadConfig(2);
            Assert.Empty(Protocol(LHost.Instances[0]).DeviceList);
            LHostClass.ReloadConfig(1);
            Assert.Equal(16, Protocol(LHost.Instances[0]).DeviceList.Count);
            // The station refuses control of device 999, which it does not know.
            Assert.False(LStationClass.RemoteControlDevice(999, 0, 0, "Оператор", TControlSource.cscUser, ""));

            // Destroying client 1 empties the network list; DoneDriverClass then drops the local
            // list and the configuration object.
            LStationClass.DestroyClient(1, 0);
            Assert.Empty(LStationClass.NetInstanceList);
            LHostClass.DoneDriverClass();
            Assert.Null(LHostClass.LocalInstanceList);
            Assert.Null(((IZaryaClass)LHostClass).ZaryaConfig);
        }

        [Fact]
        public void Reload_ReadsConnectionAndDevicesFromTheDatabase_PasswordFromTheConfigurator()
        {
            var LHost = NewHost();
            var LServer = (TSubDevice)LHost.Devices.GetSubDeviceBySdn(2);
            // The configurator's own converter encodes the password the way it is stored, and
            // Reload must decode it back to "secret".
            var LPassConverter = (System.ComponentModel.TypeConverter)Activator.CreateInstance(Type.GetType("DriverConfig.TPassConverter, DriverConfig"));
            LServer.Params.WriteStr("PassForDigest", (string)LPassConverter.ConvertFrom("secret"));
            LServer.Params.WriteStr("PortHTTP", "9090");
            LHost.Execute("reload");

            var LProtocol = Protocol(LHost.Instances[0]);
            Assert.Equal("127.0.0.1", LProtocol.ConnectionData.HostIp);
            Assert.Equal(9090, LProtocol.ConnectionData.HostHttpPort);
            // The crypto code comes from the seed database; TGarnofenDigestTests uses the same
            // one.
            Assert.Equal("4K7Q-9ZXC-M2BD-T8RW-5HJN-3VPE-6GYA-1SF0", LProtocol.ConnectionData.DrvCryptoCode);
            Assert.Equal("secret", LProtocol.ConnectionData.ControlCmdPassword);
            var LLamp = LProtocol.DeviceList.Single(d => d.Sdn == 14);
            // SDN 14 is a lantern: type 48, id 40, item type 3, under parent SDN 13, with group
            // address 1.
            Assert.Equal(new object[] { 48, 40, 3, 13, 1 }, new object[] { LLamp.DevType, LLamp.ID, LLamp.Item_type, LLamp.ParentSdn, LLamp.GroupAddress });
        }

        [Fact]
        public void Reload_BadSettings_KeepThePortAndEmptyTheGuid_PortWithoutDeviceReadsNothing()
        {
            var LHost = NewHost();
            var LServer = (TSubDevice)LHost.Devices.GetSubDeviceBySdn(2);
            // A valid GUID is loaded first, so the next reload shows that a bad one resets it.
            LServer.Params.WriteStr("GUID", Guid.NewGuid().ToString());
            LHost.Execute("reload");
            LServer.Params.WriteStr("PortHTTP", "порт");
            LServer.Params.WriteStr("GUID", "не GUID");
            LHost.Execute("reload");
            var LProtocol = Protocol(LHost.Instances[0]);
            // The unparseable port leaves the previous 8080 in place, and the unparseable GUID
            // becomes Guid.Empty.
            Assert.Equal(8080, LProtocol.ConnectionData.HostHttpPort);
            Assert.Equal(Guid.Empty, typeof(QuaviRenProtocol).GetField("_configGuidInDb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(LProtocol));

            // Device 7 has no devices under it in the database, so its instance reads none.
            var LOrphan = (IBCustomDevice)LHost.HostClass.CreateInst(7, 0);
            LHost.HostClass.ReloadConfig(7);
            Assert.Empty(Protocol(LOrphan).DeviceList);
        }

        [Fact]
        public void Reload_ConvertsAnOldFormatTreeOnce()
        {
            // The first reload moves the old layout's nodes under the server subdevice.
            var LHost = NewHost("OldFormat.xml");
            LHost.Execute("reload");
            var LServer = (TSubDevice)LHost.Devices.GetSubDeviceBySdn(2);
            Assert.Equal(new[] { "Линии связи RS-485", "Сетевые группы" }, LServer.Children.Select(c => c.Name));
            var LController = (TSubDevice)LHost.Devices.GetSubDeviceBySdn(4);
            Assert.Equal(new[] { "Сервер интеграции", "Линии связи RS-485", "Линия связи 1", "Контроллеры", "Контроллер 1" },
                new[] { LController.ParentDevice.ParentDevice.ParentDevice.ParentDevice, LController.ParentDevice.ParentDevice.ParentDevice, LController.ParentDevice.ParentDevice, LController.ParentDevice, LController }.Select(d => d.Name));
            // After conversion, SDN 7 is type 12 and SDN 6 is type 6.
            Assert.Equal(new[] { 12, 6 }, new[] { 7, 6 }.Select(s => LHost.Devices.GetSubDeviceBySdn(s).DevType));
            // DBDataVersion 1 marks the tree as converted, and the old layout's nodes are gone.
            Assert.Equal("1", LHost.Devices.Drivers[0].Params.ReadStr("DBDataVersion"));
            Assert.DoesNotContain(LHost.Devices.Drivers[0].All(), d => d.Name == "Датчик" || d.Name == "Старая группа" || d.Name == "Слот");
            // A second reload leaves the node count unchanged, so the conversion runs only once,
            // and the instance still reads 16 devices.
            int LCount = LHost.Devices.Drivers[0].All().Count();
            LHost.Execute("reload");
            Assert.Equal(LCount, LHost.Devices.Drivers[0].All().Count());
            Assert.Equal(16, Protocol(LHost.Instances[0]).DeviceList.Count);

            // Without the second type 43 group the rest is converted; without the server group
            // nothing is converted, and nothing is removed.
            foreach (var (LMissing, LConverted) in new[] { ("Старая группа", true), ("Сервер", false) })
            {
                // Each case removes one node from a fresh copy of the old tree, then checks the
                // version mark and whether "Слот" remains.
                var LTree = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OldFormat.xml"));
                LTree.Descendants("Device").Single(d => (string)d.Attribute("Name") == LMissing).Remove();
                string LPath = Path.GetTempFileName();
                LTree.Save(LPath);
                var LOther = NewHost(LPath);
                LOther.Execute("reload");
                Assert.Equal(LConverted ? "1" : "", LOther.Devices.Drivers[0].Params.ReadStr("DBDataVersion"));
                Assert.Equal(!LConverted, LOther.Devices.Drivers[0].Children.Any(c => c.Name == "Слот"));
            }
        }
    }
}
