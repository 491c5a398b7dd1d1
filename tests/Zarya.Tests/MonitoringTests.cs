/*
 * Runs the driver instance against a local Zarya server on a port of its own, and watches the
 * host's output lines for the states and events it reports. DriverRig builds the host, points the
 * server subdevice at that port, creates the server and reloads the instance. Polling starts the
 * server, restores the instance and waits for the first lantern state. Tests drive the server and
 * the host through their Execute commands and wait for printed lines with Until and Printed.
 * Parallel runs are disabled because TBastionCore.Output is a single static hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Bastion.Core;
using Bastion.Host;
using LorroTia;
using Xunit;
using Zarya.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zarya.Tests
{
    /// <summary>
    /// The driver against the Zarya server stand-in. The host plays up to the instance's own Reload
    /// and Restore, before any licence answer, which the driver treats as not yet known.
    /// </summary>
    public class DriverRig : IDisposable
    {
        /// <summary>
        /// The first port is random in 20000–39999, and each rig takes the next one, so no two rigs
        /// in one run share a port.
        /// </summary>
        static int FNextPort = 20000 + new Random().Next(20000);
        protected readonly List<string> FOutput = new List<string>();
        protected readonly TBastionHost FHost;
        protected readonly TZaryaServer FServer;
        protected readonly TZaryaInt FInstance;

        public DriverRig()
        {
            int LPort = Interlocked.Increment(ref FNextPort);
            // Output lines are collected under a lock, since they may come from other threads.
            TBastionCore.Output = ALine => { lock (FOutput) FOutput.Add(ALine); };
            FHost = DriverTests.NewHost();
            ((TSubDevice)FHost.Devices.GetSubDeviceBySdn(2)).Params.WriteStr("PortHTTP", LPort.ToString());
            FServer = new TZaryaServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model.json"), LPort);
            FInstance = (TZaryaInt)FHost.Instances[0];
            // The server has not started yet, so this reload reads the settings without polling.
            FInstance.Reload();
        }

        public void Dispose()
        {
            // The instance stops before the server, then output goes back to the console.
            FInstance.Wait();
            FServer.Stop();
            TBastionCore.Output = Console.WriteLine;
        }

        /// <summary>
        /// Waits up to ASeconds for ACondition; false if it never held.
        /// </summary>
        protected static bool Until(Func<bool> ACondition, int ASeconds = 10)
        {
            // The condition is checked every 100 ms until the deadline, and is not checked again
            // after it.
            for (DateTime LUntil = DateTime.Now.AddSeconds(ASeconds); DateTime.Now < LUntil; Thread.Sleep(100))
                if (ACondition()) return true;
            return false;
        }

        protected bool Printed(string AText, int ASeconds = 10)
        {
            // Lines are matched by prefix, so a trailing space in AText keeps "Code=4 " from
            // matching Code=40 and above.
            return Until(() => { lock (FOutput) return FOutput.Any(l => l.StartsWith(AText)); }, ASeconds);
        }

        protected void Polling()
        {
            FServer.Start();
            FInstance.Restore();
            // A state for the lantern at SDN 14 shows that the first poll has reached the host.
            Assert.True(Printed("state SDN=14 State=31"));
        }
    }

    public class MonitoringTests : DriverRig
    {
        [Fact]
        public void Restore_SendsTheDeviceStates_ThenTheServersEvents()
        {
            Polling();
            Assert.True(Printed("state SDN=6 State=1"));
            Assert.True(Printed("state SDN=8 State=1"));
            Assert.True(Printed("state SDN=12 State=32"));
            // One server change shows up as both an event and a new state on SDN 8.
            FServer.Execute("set 20 6 21");
            Assert.True(Printed("event SDN=8 Code=18"));
            Assert.True(Printed("state SDN=8 State=4"));
            FServer.Execute("fault 40 8");
            Assert.True(Printed("event SDN=14 Code=4 "));
            FServer.Execute("notify 10 7");
            Assert.True(Printed("event SDN=6 Code=18"));
        }

        [Fact]
        public void ControlDevice_ChangesTheServerModel_AndTheHostGetsTheEvent()
        {
            Polling();
            var LController = FServer.Controllers.Single();
            // Each control command sends a code to an SDN; the server model changes, and the host
            // prints an event with the same code.
            FHost.Execute("control 14 2");
            Assert.True(Printed("event SDN=14 Code=2 "));
            Assert.Equal(10, LController.lanterns[0].light_status);
            FHost.Execute("control 16 3");
            Assert.True(Printed("event SDN=16 Code=3 "));
            Assert.Equal(11, LController.lanterns[0].light_status);
            FHost.Execute("control 8 7");
            Assert.True(Printed("event SDN=8 Code=7 "));
            Assert.Equal(30, LController.inputs[0].monitoring);
            FHost.Execute("control 12 5");
            Assert.True(Printed("event SDN=12 Code=5 "));
            Assert.Equal(21, LController.outputs[0].relay_status);
            FHost.Execute("control 6 1");
            Assert.True(Printed("event SDN=6 Code=1 "));
        }

        [Fact]
        public void LanternAlarm_AllowedUnlessTheDayAlarmIsProhibited_AndTheLightSensorInUse()
        {
            Polling();
            var LLantern = FServer.Controllers.Single().lanterns[0];
            // Code 4 on the lantern gives event 23 and state 4; codes 10 and 12 sent to SDN 6 set
            // the lantern's light status to match.
            FHost.Execute("control 14 4");
            Assert.True(Printed("event SDN=14 Code=4 "));
            Assert.True(Printed("event SDN=14 Code=23"));
            Assert.True(Printed("state SDN=14 State=4"));
            FHost.Execute("control 6 10");
            Assert.True(Printed("event SDN=6 Code=4 "));
            Assert.Equal(10, LLantern.light_status);
            FHost.Execute("control 6 12");
            Assert.True(Until(() => LLantern.light_status == 12, 5));

            FHost.Execute("control 6 10");
            Assert.True(Until(() => LLantern.light_status == 10, 5));
            ((TSubDevice)FHost.Devices.GetSubDeviceBySdn(6)).Params.WriteStr("DisableDayAlarm", "true");
            // With DisableDayAlarm set on SDN 6 and reloaded, the same commands leave the light
            // status at 10.
            FInstance.Reload();
            FHost.Execute("control 14 4");
            FHost.Execute("control 6 12");
            // No event is awaited here, so the sleep gives a refused change time to show up.
            Thread.Sleep(1000);
            Assert.Equal(10, LLantern.light_status);
        }

        [Fact]
        public void SetDate_ReachesEveryController()
        {
            Polling();
            FHost.Execute("time");
            Until(() => FServer.ClockSets.Count > 0, 5);
            // The server records one clock set, for controller 1.
            Assert.Equal(new[] { 1 }, FServer.ClockSets.Select(c => c.Item1));
        }

        [Fact]
        public void Wait_StopsPolling_Restore_BringsItBack_LicenceRefusal_StopsIt()
        {
            FServer.Start();
            // A second instance for device 7 is created, and it stops while this one starts.
            var LOther = (TZaryaInt)FHost.HostClass.CreateInst(7, 0);
            FInstance.Restore();
            // Another instance that stops meanwhile leaves this one's start alone.
            LOther.Wait();
            Assert.True(Printed("state SDN=14 State=31"));
            FHost.Execute("stop");
            Thread.Sleep(1000); // a poll already under way may still finish
            FServer.Execute("set 20 6 21");
            // Three seconds without the event shows that polling has stopped.
            Assert.False(Printed("event SDN=8 Code=18", 3));
            FInstance.Restore();
            Assert.True(Printed("event SDN=8 Code=18"));
            // This reload gets the licence answer; the refusal stops polling, so the next input
            // change is not reported.
            FHost.Execute("reload");
            Assert.True(Printed("licence: 1 devices asked for, none granted"));
            Thread.Sleep(1000);
            FServer.Execute("set 20 6 20");
            Assert.False(Printed("event SDN=8 Code=19", 3));
        }

        [Fact]
        public void ErrorPaths_UnknownSdn_MissingController_ServerNotRunning()
        {
            // Before any poll, the protocol has no configuration.
            Assert.Null(DriverTests.Protocol(FInstance).GetConfig());
            FInstance.Restore();
            // With the server not running, no state arrives.
            Assert.False(Printed("state SDN=14", 3));
            // A command that the server does not take is sent, and its failure only logged.
            FHost.Execute("control 14 2");
            Assert.True(Printed("control: True"));
            Thread.Sleep(1000);
            // Starting the server afterwards lets polling recover without another Restore.
            FServer.Start();
            Assert.True(Printed("state SDN=14 State=31"));

            // An unknown SDN returns false.
            Assert.False(FInstance.ControlDevice(999, 48, 4, "Оператор", Jaldevan.Bastion.Com.TControlSource.cscUser, ""));
            // With the type 5 entries gone from the device list, the lantern command still reaches
            // the server, and the host still prints its event.
            DriverTests.Protocol(FInstance).DeviceList.RemoveAll(d => d.DevType == 5);
            FHost.Execute("control 14 2");
            Assert.True(Printed("event SDN=14 Code=2 "));
            Assert.Equal(11, FServer.Controllers.Single().lanterns[0].light_status);
        }
    }
}
