// Stand-in for the Zarya integration server (a device; not the real server): serves on 127.0.0.1
// what ZaryaHttpClient calls, from a model in the shape of FullStates loaded from a JSON file,
// changes the model when commands arrive and records each change as an event document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using QuaviRen;

namespace Zarya.Server
{
    public class TZaryaServer
    {
        public readonly FullStates Model;
        /// <summary>Документы изменений, ещё не отданные на ?events=events</summary>
        public readonly List<object> Events = new List<object>();
        /// <summary>Время, выставленное каждому контроллеру командой SetDateTime: (адрес, время)</summary>
        public readonly List<Tuple<int, DateTime>> ClockSets = new List<Tuple<int, DateTime>>();
        private readonly HttpListener FListener = new HttpListener();
        private readonly object FLock = new object();

        public TZaryaServer(string AModelPath, int APort)
        {
            Model = JsonConvert.DeserializeObject<FullStates>(File.ReadAllText(AModelPath));
            FListener.Prefixes.Add($"http://127.0.0.1:{APort}/");
        }

        public IEnumerable<Controller> Controllers => Model.lines.SelectMany(l => l.controllers);

        public void Start()
        {
            FListener.Start();
            FListener.BeginGetContext(OnRequest, null);
        }

        public void Stop() => FListener.Close();

        private void OnRequest(IAsyncResult AResult)
        {
            HttpListenerContext LContext;
            try
            {
                LContext = FListener.EndGetContext(AResult);
                FListener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            string LReply;
            lock (FLock) LReply = Answer(LContext.Request.Url.AbsolutePath, LContext.Request.QueryString);
            byte[] LBytes = Encoding.UTF8.GetBytes(LReply ?? "");
            LContext.Response.StatusCode = LReply == null ? 404 : 200;
            LContext.Response.ContentType = "application/json";
            LContext.Response.OutputStream.Write(LBytes, 0, LBytes.Length);
            LContext.Response.Close();
        }

        private string Answer(string APath, System.Collections.Specialized.NameValueCollection AQuery)
        {
            switch (APath)
            {
                case "/components/db/config":
                    return JsonConvert.SerializeObject(Model);
                case "/components/db/config_guid":
                    return JsonConvert.SerializeObject(new ConfigGUIDResult { success = true, guid = Model.config_guid });
                case "/components/alarm/api":
                    if (AQuery["events"] != null)
                    {
                        string LEvents = JsonConvert.SerializeObject(Events);
                        Events.Clear();
                        return LEvents;
                    }
                    Controller LController = Controllers.FirstOrDefault(c => c.addr.ToString() == AQuery["address"]);
                    if (LController == null) return null;
                    if (AQuery["commandtype"] == null) return JsonConvert.SerializeObject(LController);
                    Command(LController, AQuery["commandtype"], int.Parse(AQuery["commandDriver1"]), int.Parse(AQuery["commandparameter1"]), int.Parse(AQuery["commandparameter2"]), int.Parse(AQuery["commandparameter3"]));
                    return JsonConvert.SerializeObject(new TCommandReply { time = DateTime.Now });
            }
            return null;
        }

        /// <summary>
        /// STDCC: команда устройству контроллера (параметры: команда, тип устройства Бастиона, адрес);
        /// STKLSCC: команда самому контроллеру (commandDriver1: 16 - время, 17 - перезапуск, 19 - все светильники: 17 - выключить, 16 - тревога, 10-12 - этот режим).
        /// </summary>
        private void Command(Controller AController, string AType, int ADriverCommand, int AParam1, int AParam2, int AParam3)
        {
            if (AType == "STKLSCC")
            {
                if (ADriverCommand == 16) ClockSets.Add(new Tuple<int, DateTime>(AController.addr, DateTime.Now));
                if (ADriverCommand == 17) Change(AController.id, AController.item_type, (int)ZaryaStateGroups.KlsConnection, (int)KlsState.Connected);
                if (ADriverCommand == 19)
                    foreach (Lantern LLantern in AController.lanterns)
                        SetLantern(LLantern, AParam1 == 17 ? (int)LanterMode.TurnedOff : AParam1 == 16 ? (int)LanterMode.AlarmMode : AParam1);
                return;
            }
            switch ((BastionZaryaCommands)AParam1)
            {
                case BastionZaryaCommands.LanternOff:
                case BastionZaryaCommands.LanternOn:
                case BastionZaryaCommands.LanternActive:
                    int LMode = (int)LanterMode.TurnedOff + AParam1 - (int)BastionZaryaCommands.LanternOff;
                    foreach (Lantern LLantern in AController.lanterns.Where(l => AParam2 == TDrvProtDevTypes.tpPart || l.addr == AParam3))
                        SetLantern(LLantern, LMode);
                    break;
                case BastionZaryaCommands.OutActive:
                case BastionZaryaCommands.OutNormal:
                    Output LOutput = AController.outputs.First(o => o.addr == AParam3);
                    LOutput.relay_status = AParam1 == (int)BastionZaryaCommands.OutActive ? (int)KlsOutputMonitoring.IsActive : (int)KlsOutputMonitoring.Normal;
                    Change(LOutput.id, LOutput.item_type, (int)ZaryaStateGroups.KlsOutput, LOutput.relay_status);
                    break;
                case BastionZaryaCommands.Arm:
                case BastionZaryaCommands.Disarm:
                    Input LInput = AController.inputs.First(i => i.addr == AParam3);
                    LInput.monitoring = AParam1 == (int)BastionZaryaCommands.Arm ? (int)KlsMonitoring.Allowed : (int)KlsMonitoring.Disallowed;
                    Change(LInput.id, LInput.item_type, (int)ZaryaStateGroups.KlsInputMonitoring, LInput.monitoring);
                    break;
            }
        }

        private void SetLantern(Lantern ALantern, int AMode)
        {
            ALantern.light_status = AMode;
            Change(ALantern.id, ALantern.item_type, (int)ZaryaStateGroups.LanterModes, AMode);
        }

        private void Change(int AID, int AItemType, int AGroup, int AData)
        {
            Events.Add(new SystemChanges { doc_type = "SystemChanges", timestamp = DateTime.Now, changes = new List<Change> { new Change { id = AID, item_type = AItemType, changed = AGroup, data = AData } } });
        }

        /// <summary>
        /// Изменение, которое сделало само оборудование (команда со стандартного ввода):
        /// set ID GROUP VALUE, fault ID FAULTS, notify ID CODE.
        /// </summary>
        public string Execute(string ALine)
        {
            string[] LWords = ALine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (LWords.Length != 4 && !(LWords.Length == 3 && LWords[0] != "set")) return "commands: set ID GROUP VALUE, fault ID FAULTS, notify ID CODE, quit";
            int LID = int.Parse(LWords[1]);
            lock (FLock)
            {
                Controller LController = Controllers.First(c => c.id == LID || c.inputs.Any(i => i.id == LID) || c.outputs.Any(o => o.id == LID) || c.lanterns.Any(l => l.id == LID));
                Input LInput = LController.inputs.FirstOrDefault(i => i.id == LID);
                Output LOutput = LController.outputs.FirstOrDefault(o => o.id == LID);
                Lantern LLantern = LController.lanterns.FirstOrDefault(l => l.id == LID);
                int LItemType = LInput?.item_type ?? LOutput?.item_type ?? LLantern?.item_type ?? LController.item_type;
                int LValue = int.Parse(LWords[LWords.Length - 1]);
                switch (LWords[0])
                {
                    case "set":
                        switch ((ZaryaStateGroups)int.Parse(LWords[2]))
                        {
                            case ZaryaStateGroups.KlsConnection: LController.net_status = LValue; break;
                            case ZaryaStateGroups.KlsInputMonitoring: LInput.monitoring = LValue; break;
                            case ZaryaStateGroups.KlsInputTrain: LInput.line_status = LValue; break;
                            case ZaryaStateGroups.KlsOutput: LOutput.relay_status = LValue; break;
                            case ZaryaStateGroups.LanterConnection: LLantern.net_status = LValue; break;
                            case ZaryaStateGroups.LanterModes: LLantern.light_status = LValue; break;
                            case ZaryaStateGroups.LanterInputTrain: LLantern.input_status = LValue; break;
                        }
                        Change(LID, LItemType, int.Parse(LWords[2]), LValue);
                        break;
                    case "fault":
                        if (LLantern != null) LLantern.faults = LValue; else LController.faults = LValue;
                        Events.Add(new DeviceFaults { doc_type = "DeviceFaults", timestamp = DateTime.Now, id = LID, item_type = LItemType, faults = LValue });
                        break;
                    case "notify":
                        Events.Add(new SystemNotify { doc_type = "SystemNotify", timestamp = DateTime.Now, id = LID, item_type = LItemType, notify_code = LValue });
                        break;
                }
            }
            return "ok";
        }

        public static void Main(string[] AArgs)
        {
            int LPort = AArgs.Length > 0 ? int.Parse(AArgs[0]) : 8080;
            string LModel = AArgs.Length > 1 ? AArgs[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model.json");
            TZaryaServer LServer = new TZaryaServer(LModel, LPort);
            LServer.Start();
            Console.WriteLine($"Zarya server stand-in on http://127.0.0.1:{LPort}/");
            string LLine;
            while ((LLine = Console.ReadLine()) != null && LLine.Trim() != "quit")
                Console.WriteLine(LServer.Execute(LLine));
            LServer.Stop();
        }
    }
}
