/*
 * Talks to the controller's HTTP alarm API and config database. Start launches a background loop:
 * every 300 ms it fetches status for each KLS controller, then the event feed, and hands both to
 * one TZaryaStates instance until the token is cancelled. Command methods build a query string
 * from the controller address and command numbers, send one GET and pass the reply time to
 * IZaryaEvents.OnEvent. Every request uses a new HttpClient with Basic authorization and a 250 ms
 * timeout, and takes host and port from the shared TConnectionData.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviRen
{
    internal class ZaryaHttpClient
    {

        private IZaryaEvents FEvents;
        private CancellationToken _ct;

        private List<ZaryaDevice> _devices;
        private TConnectionData _connectionData;

        private Guid _currentConfigGUID;

        public ServerState ConnectionState { get; private set; }

        public string HostIp { get; set; }

        public int HostHttpPort { get; set; }

        public string DrvCryptoCode { get; set; }

        public string ControlCmdPassword { get; set; }

        /// <summary>
        /// Keeps references, not copies, of the device list and connection data, so changes the
        /// protocol object makes to them are seen here.
        /// </summary>
        public ZaryaHttpClient(TConnectionData connectionData, List<ZaryaDevice> devices, IZaryaEvents events)
        {
            _devices = devices;
            _connectionData = connectionData;
            FEvents = events;
        }

        /// <summary>
        /// StartNew with an async lambda returns at the lambda's first await, and the result is not
        /// awaited, so Start returns at once. If the token is already cancelled, the lambda does
        /// not run and ConnectionState is not changed.
        /// </summary>
        public async void Start(CancellationTokenSource cts)
        {
            Task result = Task.Factory.StartNew(async () =>
            {
                if (cts != null && !cts.Token.IsCancellationRequested)
                {
                    _ct = cts.Token;
                    ConnectionState = ServerState.Connected;
                    // Created once, so the same instance handles every poll of this loop.
                    TZaryaStates states = new TZaryaStates(_devices, FEvents);
                    while (true)
                    {
                        // The delay comes first, so the first poll starts about 300 ms after
                        // Start. Cancellation is seen at most one delay plus one poll after it is
                        // requested.
                        await Task.Delay(300);

                        if (_ct != null && _ct.IsCancellationRequested)
                        {
                            ConnectionState = ServerState.Disconnected;
                            break;
                        }

                        // A failed poll is logged and the next one is tried.
                        try
                        {
                            // Status is processed before events. If the status request throws, the
                            // events for that round are not fetched.
                            states.ProcessStatus(await GetStatusAsync());

                            states.ProcessEvents(await GetEvents());
                        }
                        catch (Exception ex)
                        {
                            TEventLog.AddDebugNode("CUDrvProt.Start", ex.Message, 5);
                        }
                    }
                }
            }, cts.Token);
        }

        /// <summary>
        /// Changes only the reported state; the loop itself ends through the token the caller
        /// cancels.
        /// </summary>
        public void Stop()
        {
            ConnectionState = ServerState.Disconnected;
        }

        /// <summary>
        /// A KLS or tpCU device is its own controller. Lantern groups, lamps, inputs, outputs and
        /// DevType 12 or 13 climb ParentSdn links to the first tpCU ancestor. Other types, or a
        /// chain with no tpCU, end with no controller.
        /// </summary>
        public async void ExecuteCommand(BastionZaryaCommands aCmd, ZaryaDevice dev)
        {
            ZaryaDevice controller = null;
            if(dev.DevType == (int)ZaryaDevTypes.KLS || dev.DevType == TDrvProtDevTypes.tpCU)
            {
                controller = dev;
            }
            else if(dev.DevType == (int)ZaryaDevTypes.LanterGroup || dev.DevType == TDrvProtDevTypes.tpLamp || dev.DevType == TDrvProtDevTypes.tpAlarmInput || dev.DevType == TDrvProtDevTypes.tpOut || dev.DevType == 12 || dev.DevType == 13)
            {
                controller = _devices.Where(g => g.Sdn == dev.ParentSdn).FirstOrDefault();
                // The device sits in a group under its controller: climb to the controller.
                while (controller != null && controller.DevType != TDrvProtDevTypes.tpCU)
                    controller = _devices.Where(g => g.Sdn == controller.ParentSdn).FirstOrDefault();
            }

            if(controller == null)
            {
                // Without a controller, OnEvent is still raised, with the current time and state
                // 0, and nothing is sent.
                FEvents.OnEvent(dev.Sdn, (int)aCmd, DateTime.Now, 0);
                TEventLog.AddCommonEventReg("QuaviRen.ExecuteControlCommand", (int)aCmd, "Mistake: controller not found" + dev.Name, "");
                return;
            }
            
            string response = "";
            // Example: LanternOn (3) for a lamp with DevType 48 and Address 7 under a controller
            // with Address 1 gives address=1 and commandparameter1=3, commandparameter2=48,
            // commandparameter3=7.
            string argument = $"address={controller.Address}&commandtype=STDCC&commandDriver1=13&commandbreed=11&commanderror=0&commandparameter1={(int)aCmd}&commandparameter2={dev.DevType}&commandparameter3={dev.Address}";
            // A failed request is logged: an exception must not leave this async void method.
            try
            {
                using (var client = new HttpClient())
                {
                    String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/alarm/api";
                    client.BaseAddress = new Uri(address);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("SYSTEM:PASSWORD_PLACEHOLDER")));
                    client.Timeout = TimeSpan.FromMilliseconds(250);
                    response = await client.GetStringAsync(address + "?" + argument).ConfigureAwait(false);
                }

                // reply.time becomes the event time. A null reply or a parse failure throws, is
                // logged below, and no OnEvent is raised.
                TCommandReply reply = JsonConvert.DeserializeObject<TCommandReply>(response);
                FEvents.OnEvent(dev.Sdn, (int)aCmd, reply.time, 0);
            }
            catch (Exception ex)
            {
                TEventLog.AddDebugNode("QuaviRen.ExecuteCommand", ex.Message, 5);
            }
        }

        /// <summary>
        /// Maps the command to commandDriver1: Restart 17, SetDateTime 16, ChangeSensorState 18,
        /// ChangeAllLanternsState 19, ChangeDevState 20. Any other value leaves the argument empty,
        /// so the request goes to the API address followed by only "?".
        /// </summary>
        public async void ExecuteControllerCommand(CtrlCommands aCmdType, ZaryaDevice aControllerDevice, byte aLanternStateToSet = 0)
        {
            string response = "";
            string argument = "";
            switch(aCmdType)
            {
                case CtrlCommands.Restart:
                    argument = $"address={aControllerDevice.Address}&commandtype=STKLSCC&commandDriver1=17&commandbreed=11&commanderror=0&commandparameter1=0&commandparameter2=0&commandparameter3=0";
                    break;
                case CtrlCommands.SetDateTime:
                    argument = $"address={aControllerDevice.Address}&commandtype=STKLSCC&commandDriver1=16&commandbreed=11&commanderror=0&commandparameter1=0&commandparameter2=0&commandparameter3=0";
                    break;
                case CtrlCommands.ChangeSensorState:
                    int parameter2 = aControllerDevice.LightSensorEmulation ? 1 : 2;
                    argument = $"address={aControllerDevice.Address}&commandtype=STKLSCC&commandDriver1=18&commandbreed=11&commanderror=0&commandparameter1=0&commandparameter2={parameter2}&commandparameter3=0";
                    break;
                case CtrlCommands.ChangeAllLanternsState:
                    int parameter1 = 0;
                    // A state of 0 is sent as 17, 255 as 16, and any other value as itself. From
                    // ExecuteControlCommand only 10 to 12 arrive, and those are sent unchanged.
                    if (aLanternStateToSet == 0)
                        parameter1 = 17;
                    else if (aLanternStateToSet == 255)
                        parameter1 = 16;
                    else
                        parameter1 = aLanternStateToSet;
                    argument = $"address={aControllerDevice.Address}&commandtype=STKLSCC&commandDriver1=19&commandbreed=11&commanderror=0&commandparameter1={parameter1}&commandparameter2=0&commandparameter3=0";
                    break;
                case CtrlCommands.ChangeDevState:
                    argument = $"address={aControllerDevice.Address}&commandtype=STKLSCC&commandDriver1=20&commandbreed=11&commanderror=0&commandparameter1=0&commandparameter2=0&commandparameter3=0";
                    break;
            }
            try
            {
                using (var client = new HttpClient())
                {
                    String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/alarm/api";
                    client.BaseAddress = new Uri(address);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("SYSTEM:PASSWORD_PLACEHOLDER")));
                    client.Timeout = TimeSpan.FromMilliseconds(250);
                    response = await client.GetStringAsync(address + "?" + argument).ConfigureAwait(false);
                }

                TCommandReply reply = JsonConvert.DeserializeObject<TCommandReply>(response);
                // The requested lantern state goes to OnEvent as aDevState; it is 0 for every
                // command but ChangeAllLanternsState.
                FEvents.OnEvent(aControllerDevice.Sdn, (int)aCmdType, reply.time, aLanternStateToSet);
            }
            catch (Exception ex)
            {
                TEventLog.AddDebugNode("QuaviRen.ExecuteControllerCommand", ex.Message, 5);
            }
        }

        /// <summary>
        /// Requests controllers one after another and joins the raw bodies with no separator. With
        /// no KLS controllers the result is an empty string. One failed request throws out of the
        /// whole call, and the bodies already fetched are dropped.
        /// </summary>
        public async Task<string> GetStatusAsync()
        {
            string response = "";
            string result = "";
            List<ZaryaDevice> kls = _devices.Where(c => c.Item_type == (int)ZaryaDevTypes.KLS).ToList();
            foreach (var controller in kls)
            {
                using (var client = new HttpClient())
                {
                    String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/alarm/api?address=" + controller.Address.ToString();
                    client.Timeout = TimeSpan.FromMilliseconds(250);
                    client.BaseAddress = new Uri(address);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("SYSTEM:PASSWORD_PLACEHOLDER")));
                    response = await client.GetStringAsync(address).ConfigureAwait(false);
                    result += response;
                }
            }

            return result;
        }

        /// <summary>
        /// A single request for the event feed; the body is returned unparsed.
        /// </summary>
        public async Task<string> GetEvents()
        {
            string response = "";
            using (var client = new HttpClient())
            {
                String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/alarm/api?events=events";
                client.Timeout = TimeSpan.FromMilliseconds(250);
                client.BaseAddress = new Uri(address);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("SYSTEM:PASSWORD_PLACEHOLDER")));
                response = await client.GetStringAsync(address).ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Blocks the calling thread on Result, so a timeout or HTTP error reaches the caller
        /// wrapped in an AggregateException.
        /// </summary>
        public string GetConfig()
        {
            string response = "";
            string mergedCredentials = $"{"SYSTEM"}:{"PASSWORD_PLACEHOLDER"}";
            byte[] byteCredentials = UTF8Encoding.UTF8.GetBytes(mergedCredentials);
            string credentialPair = Convert.ToBase64String(byteCredentials);
            using (var client = new HttpClient())
            {
                String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/db/config";
                client.Timeout = TimeSpan.FromMilliseconds(250);
                client.BaseAddress = new Uri(address);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentialPair);
                response = client.GetStringAsync(address).Result;
            }

            return response;
        }

        /// <summary>
        /// Returns Guid.Empty when the reply parses to null or success is false. Text that is not a
        /// valid GUID makes the Guid constructor throw.
        /// </summary>
        public Guid GetConfigGuid()
        {
            Guid receivedGuid = new Guid();
            string response = "";
            string mergedCredentials = $"{"SYSTEM"}:{"PASSWORD_PLACEHOLDER"}";
            byte[] byteCredentials = UTF8Encoding.UTF8.GetBytes(mergedCredentials);
            string credentialPair = Convert.ToBase64String(byteCredentials);
            using (var client = new HttpClient())
            {
                String address = "http://" + _connectionData.HostIp + ":" + _connectionData.HostHttpPort + "/components/db/config_guid";
                client.Timeout = TimeSpan.FromMilliseconds(250);
                client.BaseAddress = new Uri(address);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentialPair);
                response = client.GetStringAsync(address).Result;
            }

            ConfigGUIDResult result = JsonConvert.DeserializeObject<ConfigGUIDResult>(response);
            if (result != null && result.success)
            {
                receivedGuid = new Guid(result.guid);
            }

            return receivedGuid;
        }
    }
}
