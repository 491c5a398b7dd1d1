/*
 * Tests the hardware configuration exchange between the workstation client and the host instance.
 * This covers GetConfig over the Bastion network, TConfigParse turning the server's JSON into a
 * device tree, and the "config" command that imports that tree through the configurator. DriverRig
 * provides the host, a server on its own port and the instance, and Polling starts both so that
 * there is a model to fetch. Before each "config" command, AnswerDialogs installs a TUi hook.
 * Afterwards the tests take the Lock string themselves, to show that the command left no lock
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Bastion.Core;
using DriverConfig;
using LorroTia;
using Newtonsoft.Json;
using Xunit;
using ZaryaConfigExt;

namespace Zarya.Tests
{
    /// <summary>
    /// The hardware configuration asked for over the Bastion network, and the configurator opened
    /// from the workstation with it.
    /// </summary>
    public class ConfigSyncTests : DriverRig
    {
        /// <summary>
        /// Write locks on the driver's devices (ID 258) and on the operator groups; LockEx succeeds
        /// with it only when nobody else holds them.
        /// </summary>
        const string Lock = "<devices id=\"258\" lockType=\"Write\" /><opsgroups lockType=\"Write\" />";

        /// <summary>
        /// The workstation side's first network instance, through which the station's requests
        /// reach the host instance.
        /// </summary>
        LorroTiaNet Client => (LorroTiaNet)((ZaryaClass)FHost.StationClass).NetInstanceList[0];

        /// <summary>
        /// Answers each dialog the workstation opens with ADialogResult, records its caption, and
        /// saves and closes the configurator once the import has changed it.
        /// </summary>
        List<string> AnswerDialogs(DialogResult ADialogResult)
        {
            var LCaptions = new List<string>();
            TUi.OnForm(f =>
            {
                if (f is ConfigForm)
                {
                    // The Save All button is enabled only once the import has changed the tree, so
                    // the hook waits for that before saving.
                    ToolStripItem LSave = ((ToolStrip)f.Controls.Find("ToolStrip", true)[0]).Items["SaveAllButton"];
                    if (!LSave.Enabled) return false;
                    LSave.PerformClick();
                    f.Close();
                }
                else
                {
                    // Each caption is recorded once, in the order first seen, even when a dialog
                    // comes back.
                    if (!LCaptions.Contains(f.Text)) LCaptions.Add(f.Text);
                    f.DialogResult = ADialogResult;
                }
                // The hook never returns true, so it keeps answering every later window for the
                // rest of the test.
                return false;
            });
            return LCaptions;
        }

        [Fact]
        public void Query_AnswersTheConfigurationOnlyWhenTheGuidDiffers()
        {
            // Before any poll the host has no model to compare, so the answer is (false, null).
            Assert.Equal(Tuple.Create(false, (string)null), Client.GetConfig(0, 1));
            Polling();
            // After polling, the database GUID does not match the server's, so Item1 is false and
            // Item2 carries the full model as JSON.
            var LAnswer = Client.GetConfig(0, 1);
            Assert.False(LAnswer.Item1);
            Assert.Equal(FServer.Model.config_guid, JsonConvert.DeserializeObject<FullStates>(LAnswer.Item2).config_guid);
            ((TSubDevice)FHost.Devices.GetSubDeviceBySdn(2)).Params.WriteStr("GUID", FServer.Model.config_guid);
            // Reload reads back the GUID just written, and after that GetConfig reports a match
            // with Item1 true.
            FInstance.Reload();
            Assert.True(Client.GetConfig(0, 1).Item1);
        }

        [Fact]
        public void ParseConfig_WritesTheImportTree_OrSaysWhyNot()
        {
            var LConfig = JsonConvert.DeserializeObject<FullStates>(System.IO.File.ReadAllText("Model.json"));
            var LController = LConfig.lines[0].controllers[0];
            // A second controller, id 11 at address 2, reuses the first controller's inputs,
            // outputs and lanterns.
            LConfig.lines[0].controllers.Add(new Controller { id = 11, item_type = 2, addr = 2, inputs = LController.inputs, outputs = LController.outputs, lanterns = LController.lanterns });
            // With true, the XML starts with the server node, which carries the config GUID among
            // its params.
            var LResult = TConfigParse.ParseConfig(JsonConvert.SerializeObject(LConfig), true);
            Assert.True(LResult.Item1);
            XElement LServer = XElement.Parse(LResult.Item2).Element("Node");
            Assert.Equal(LConfig.config_guid, LServer.Element("Params").Elements("Param").Single(p => (string)p.Attribute("ID") == "GUID").Value);
            // Below the server there are three nested Node levels before the list of controllers.
            var LControllers = LServer.Element("Node").Element("Node").Element("Node").Elements("Node").ToList();
            Assert.Equal(new[] { "Контроллер 1", "Контроллер 2" }, LControllers.Select(c => (string)c.Attribute("Name")));
            // Each entry reads DevType, Address, Name; the second controller's devices include the
            // tamper and the light sensor as type 12 at addresses 11 and 12.
            Assert.Equal(new[] { "6 1 Вход 1", "12 11 Тампер", "12 12 Датчик освещенности", "10 1 Выход 1", "48 1 Светильник 1" },
                LControllers[1].Elements("Node").Elements("Node").Select(d => $"{d.Attribute("DevType").Value} {d.Attribute("Address").Value} {d.Attribute("Name").Value}"));
            // The controller's first param holds its id, 11, and not its address, 2.
            Assert.Equal("11", LControllers[1].Element("Params").Elements().First().Value);
            // With false, the result starts at Params instead of a server node.
            Assert.Equal("Params", XElement.Parse(TConfigParse.ParseConfig(JsonConvert.SerializeObject(LConfig), false).Item2).Elements().First().Name.LocalName);

            // Text that is not JSON gives false and an error text instead of an exception.
            var LBad = TConfigParse.ParseConfig("{ не JSON", true);
            Assert.False(LBad.Item1);
            Assert.StartsWith("Ошибка разбора", LBad.Item2);
        }

        [Fact]
        public void Config_FromTheWorkstation_ImportsTheChangedHardware_SavesIt_AndTheNextReloadMatches()
        {
            // A second lantern, id 41 at address 2, makes the server's hardware differ from the
            // database.
            FServer.Controllers.Single().lanterns.Add(new Lantern { id = 41, item_type = 3, addr = 2, net_status = 3, light_status = 11, input_status = 20 });
            Polling();
            var LCaptions = AnswerDialogs(DialogResult.Yes);
            // The command fetches the configuration and reports the change; the hook answers Yes,
            // then saves and closes the form.
            FHost.Execute("config");
            Assert.Contains("Изменения в конфигурации оборудования", LCaptions);
            // Saving stores the server's config GUID on the server subdevice, SDN 2.
            Assert.Equal(FServer.Model.config_guid, ((TSubDevice)FHost.Devices.GetSubDeviceBySdn(2)).Params.ReadStr("GUID"));
            // The lock is granted here only if the command released its own.
            Assert.True(FHost.StationCore.LockEx(Lock, out int LLockId, out string LMessage));

            FInstance.Reload();
            // The new lantern reads back as type 48, named by its position among the lanterns.
            Assert.Contains(DriverTests.Protocol(FInstance).DeviceList, d => d.ID == 41 && d.DevType == 48 && d.Name == "Светильник 2");
            FInstance.Restore();
            // After Restore, the SDK link comes back within ten seconds, and the station's next
            // GetConfig reports a match.
            Assert.True(System.Threading.SpinWait.SpinUntil(DriverTests.Protocol(FInstance).IsSdkConnected, 10000));
            Assert.True(Client.GetConfig(0, 1).Item1);
        }

        [Fact]
        public void Config_LockRefused_OrServerNotConnected_SaysSo()
        {
            // The test holds the lock first, so the command's own lock request is refused.
            FHost.StationCore.LockEx(Lock, out int LLockId, out string LMessage);
            var LCaptions = AnswerDialogs(DialogResult.Cancel);
            FHost.Execute("config");
            // The command prints its result, and False means nothing was imported.
            Assert.True(Printed("config: False"));
            FHost.StationCore.Unlock(LLockId);
            ((TSubDevice)FHost.Devices.GetSubDeviceBySdn(1)).IsServerConnected = false;
            // The output is cleared so that the next Printed sees only the second command's line.
            lock (FOutput) FOutput.Clear();
            FHost.Execute("config");
            Assert.True(Printed("config: False"));
            // There is one caption per failure: first the refused lock, then the disconnected
            // server.
            Assert.Equal(new[] { "Драйвер УСОО 'Заря'", "Ошибка подключения к оборудованию" }, LCaptions);
            Assert.True(FHost.StationCore.LockEx(Lock, out LLockId, out LMessage));
            FHost.StationCore.Unlock(LLockId);
            // A client whose driver is not in the database fails, and the lock goes with it.
            FHost.StationClass.CreateClient(7, 0);
            FHost.Execute("config");
            Assert.True(FHost.StationCore.LockEx(Lock, out LLockId, out LMessage));
        }

        [Fact]
        public void Config_NoAnswerFromTheHost_SaysSo()
        {
            Polling();
            // With Deliver null the host never answers, so the request times out.
            FHost.HostCore.Net.Deliver = null;
            var LCaptions = AnswerDialogs(DialogResult.Cancel);
            FHost.Execute("config");
            Assert.True(Printed("config: False"));
            Assert.Equal(new[] { "Проблема при подключении к драйверу" }, LCaptions);
            // The request that timed out is no longer awaited.
            Assert.Empty((System.Collections.IEnumerable)typeof(LorroTia.NetProxy.NetHostProxy).GetField("msgAwaitersTasks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        }
    }
}
