// Stand-in for the Bastion host program (not the real host): it loads its device database, loads
// the driver the way the host does and plays both Bastion sides in one process, the driver host
// (local instances) and a workstation (network clients); it reads commands, one per line, and
// prints what the driver hands to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Bastion.Core;
using Jaldevan.Bastion.Com;

namespace Bastion.Host
{
    public class TBastionHost
    {
        public readonly TDeviceManager Devices;
        public readonly TBastionCore HostCore, StationCore;
        public readonly IBDriverInfo2 Info;
        public readonly IBCustomDeviceClass HostClass, StationClass;
        public readonly List<IBCustomDevice> Instances = new List<IBCustomDevice>();
        private readonly List<TSubDevice> FDriverDevices;

        public TBastionHost(string ADBPath, Assembly ADriver)
        {
            Devices = new TDeviceManager(ADBPath);
            HostCore = new TBastionCore(Devices);
            StationCore = new TBastionCore(Devices) { DriverHost = false };
            // The driver's info class is the one registered with a CLSID; it names the driver class.
            Info = (IBDriverInfo2)Activator.CreateInstance(ADriver.GetTypes().First(t => typeof(IBDriverInfo).IsAssignableFrom(t) && t.IsDefined(typeof(GuidAttribute))));
            Type LClassType = ADriver.GetTypes().First(t => t.GUID == Info.DriverClassCLSID);
            HostClass = CreateClass(LClassType, HostCore);
            StationClass = CreateClass(LClassType, StationCore);
            FDriverDevices = Devices.Drivers.Where(d => d.DRIVERID == Info.DRIVERID).ToList();
            foreach (TSubDevice LDevice in FDriverDevices)
            {
                Instances.Add((IBCustomDevice)HostClass.CreateInst(LDevice.DeviceNo, LDevice.Socket));
                StationClass.CreateClient(LDevice.DeviceNo, LDevice.Socket);
            }
            // The Bastion network: what one side sends arrives at the other side's driver class a
            // moment later, as over a network.
            HostCore.Net.Deliver = (AMsg, AId) => Task.Delay(20).ContinueWith(t => StationClass.ReceiveNetString(AMsg, AId));
            StationCore.Net.Deliver = (AMsg, AId) => Task.Delay(20).ContinueWith(t => HostClass.ReceiveNetString(AMsg, AId));
            Devices.ReloadRequested = ADriverId => { if (ADriverId == Info.DRIVERID) HostClass.ReloadConfig(-1); };
            HostCore.Licenses.UpdateRequested = ALicenseId => LicenceRound();
        }

        private static IBCustomDeviceClass CreateClass(Type AType, TBastionCore ACore)
        {
            IBCustomDeviceClass LClass = (IBCustomDeviceClass)Activator.CreateInstance(AType);
            LClass.Core = ACore;
            LClass.InitDriverClass();
            return LClass;
        }

        /// <summary>
        /// The licence round: each instance fills its entity list and asks; none is granted.
        /// The driver registers no module, so its entity list is 0.
        /// </summary>
        private void LicenceRound()
        {
            foreach (IBCustomDevice LInstance in Instances)
            {
                LInstance.UpdateLicenseLimit(0);
                LInstance.ReceiveLimit(0, 0);
            }
        }

        private IBCustomDevice InstanceOf(int ASDN)
        {
            return Instances.First(i => i.Port == Devices.GetSubDeviceBySdn(ASDN).DeviceNo);
        }

        /// <summary>
        /// Carries out one command line; false after quit.
        /// </summary>
        public bool Execute(string ALine)
        {
            string[] LWords = ALine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (LWords.Length == 0) return true;
            switch (LWords[0])
            {
                case "info":
                    TBastionCore.Output($"driver {Info.DRIVERID} version {Info.Version()} class {Info.DriverClassCLSID}");
                    TBastionCore.Output("history " + string.Join(" ", (string[])Info.GetVersionsHistory(LWords.Length > 1 ? LWords[1] : "-1")));
                    TBastionCore.Output($"script for {Info.Version()}: {Info.GetScriptForVersion(Info.Version())}");
                    break;
                case "start":
                    HostClass.ReloadConfig(-1);
                    Instances.ForEach(i => i.Restore());
                    break;
                case "stop":
                    Instances.ForEach(i => i.Wait());
                    break;
                case "reload":
                    HostClass.ReloadConfig(-1);
                    break;
                case "time":
                    Instances.ForEach(i => i.SetDate(DateTime.Now));
                    break;
                case "control":
                    int LSdn = int.Parse(LWords[1]);
                    TBastionCore.Output("control: " + InstanceOf(LSdn).ControlDevice(LSdn, Devices.GetSubDeviceBySdn(LSdn).DevType, int.Parse(LWords[2]), "Оператор", TControlSource.cscUser, ""));
                    break;
                case "config":
                    TBastionCore.Output("config: " + StationClass.RemoteControlDevice(FDriverDevices[0].SDN, 0, 0, "Оператор", TControlSource.cscUser, ""));
                    break;
                case "quit":
                    Instances.ForEach(i => i.DestroyDone());
                    FDriverDevices.ForEach(d => StationClass.DestroyClient(d.DeviceNo, d.Socket));
                    HostClass.DoneDriverClass();
                    StationClass.DoneDriverClass();
                    return false;
                default:
                    TBastionCore.Output("commands: info [VERSION], start, stop, control SDN ACTION, time, config, reload, quit");
                    break;
            }
            return true;
        }

        public static void Main(string[] AArgs)
        {
            string LDBPath = AArgs.Length > 1 && AArgs[0] == "--db" ? AArgs[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seed.xml");
            TBastionHost LHost = new TBastionHost(LDBPath, Assembly.Load("LorroTia"));
            string LLine;
            while ((LLine = Console.ReadLine()) != null)
                if (!LHost.Execute(LLine)) break;
        }
    }
}
