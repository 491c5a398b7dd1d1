/*
 * Declares the driver's constants and its two COM-visible classes. ZaryaInfo describes the driver
 * with its id and version history. ZaryaClass creates the network client objects (LorroTiaNet) and
 * the local instances (TZaryaInt), registers them in the base class lists, and routes incoming
 * JSON NetMessages. On the driver host, queries go to local instances; elsewhere, answers go to
 * the first network client's messenger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaldevan.Bastion.Com;
using TelnoLio.Drivers.BaseDrv;
using DriverConfig;
using System.Runtime.InteropServices;
using TelnoLio.Bastion.IKDv2.Sources;
using LorroTia.NetProxy;
using Newtonsoft.Json;
using BastionCommonConst;

namespace LorroTia {
    public static class TParameters {


        /// <summary>
        /// Ordered oldest to newest; ZaryaInfo takes the last entry, "1.0.4", as the current
        /// version.
        /// </summary>
        public static readonly IList<string> fVersionHistory = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string> {

            "1.0.1",
            "1.0.2",
            "1.0.4"

        });
        /// <summary>
        /// Driver id used for the info and class objects and as the driver id in NetHostProxy's
        /// sends and broadcasts.
        /// </summary>
        public const int ZaryaID = 258;

        public const int ZaryaCID = 33;

        public const int LicensedDevType = 0x05;

        public const string ZaryaRibbonName = "Драйвер УСОО 'Заря'";
    }

    #region Драйвер Info

    [
       Guid("C0BCD57A-EF04-4FBE-A6C8-40E01EA7C508"),
       ComVisible(true),

       ComDefaultInterface(typeof(IBDriverInfo))
    ]
    public sealed class ZaryaInfo : BaseDrvInfo {
        public ZaryaInfo() {
            DriverName = "Драйвер УСОО 'Заря'";

            DRIVERID = TParameters.ZaryaID;

            // Links the info object to the COM class by the Guid declared on ZaryaClass.
            DriverClassCLSID = typeof(ZaryaClass).GUID;
            VERSION = TParameters.fVersionHistory.Last();
            VersionHistoryList.AddRange(TParameters.fVersionHistory);

        }
    }

    #endregion





    #region Драйвер Class

    [
       Guid("BB14350C-02E6-4CBB-92B0-D6500CD885A8"),
       ComVisible(true)
    ]
    public sealed partial class ZaryaClass : BaseDrvClass ,IZaryaClass {


        private TDriverConfig FZaryaConfig;

        DriverConfig.IDriverConfigVer3 IZaryaClass.ZaryaConfig { get => FZaryaConfig; }

        public ZaryaClass()
        {
            DriverName = "Драйвер УСОО 'Заря'";
            DRIVERID = TParameters.ZaryaID;
            RibbonName = TParameters.ZaryaRibbonName;
            DriverCID = TParameters.ZaryaCID;

            LicDevType = TParameters.LicensedDevType;

        }


        /// <summary>
        /// Core must already be set and must implement IBCore3; the new client is registered in
        /// NetInstanceList before CreateInit runs, so DestroyClient can find it by port and socket.
        /// </summary>
        public override IBNetDriver CreateClient(int APort, int ASocket) {
            IBNetDriver ret = new LorroTiaNet((Core as IBCore3).NetManager, ASocket);
            AddNetDriver(ret);
            ret.CreateInit(APort, ASocket, this);
            return ret;
        }

        /// <summary>
        /// Local instances are listed before CreateInit, so ReceiveNetString and ReloadConfig can
        /// reach them by Port.
        /// </summary>
        public override object CreateInst(int APort, int ASocket) {
            IBCustomDevice ret = new TZaryaInt();
            AddLocalDriver(ret);
            ret.CreateInit(APort, ASocket, this);
            return ret;
        }

        public override string GetNetActionListName(int APort, int ASocket) {
            return "Драйвер УСОО 'Заря'";
        }

        /// <summary>
        /// A failing TDriverConfig constructor is only reported, and the method returns normally
        /// with FZaryaConfig not assigned.
        /// </summary>
        public override void InitDriverClass()
        {
            try
            {

                FZaryaConfig = new TDriverConfig();

               
            }
            catch (Exception ex)
            {
                TLogCommonFunc.ErrorMes($"Ошибка в InitDriverClass: {ex.Message}");
                return;
            }
        }

        /// <summary>
        /// The config is dropped first, then the base class clears the instance lists, the core and
        /// the device manager.
        /// </summary>
        public override void DoneDriverClass() {
            FZaryaConfig = null;
            base.DoneDriverClass();
        }

        public override void DrvWindows(int AAction) {

        }


        public override string GetHelpFileName() {
            return "";
        }

        public override void OnDrvServerConnectionLost(int aPort, int aSocket) { }

        public override void OnDrvServerConnectionRestore(int aPort, int aSocket) { }

        public override void OnDBConnectionLost() {}

        public override void OnDBConnectionRestore() { }
        public override void OnUpdateDrvList(ushort ADrvOperation, bool ANoReload) { }


        /// <summary>
        /// An unparsable string throws from DeserializeObject. The literal "null" gives a null
        /// message, which is ignored.
        /// </summary>
        public override void ReceiveNetString(string aStr, int aDrvInstId) {
            var msg = JsonConvert.DeserializeObject<NetMessage>(aStr);
            if (msg != null) {
                // Core must implement IBCore4. The host answers queries and a client only consumes
                // answers, so each side ignores the other message type.
                if ((Core as IBCore4).IsDriverHost()) {
                    if (msg.MsgType == NetMsgType.Query) { 
                        // -1 sends the query to every local instance; any other value picks the
                        // first instance whose Port equals it. Instances that are not IZaryaInt
                        // are skipped by the "as" cast.
                        if(aDrvInstId==-1)
                            LocalInstanceList.ForEach(x => (x as IZaryaInt)?.ProcessCommandRequestAsync(msg));
                        else
                        (LocalInstanceList.FirstOrDefault(inst => inst.Port == aDrvInstId) as IZaryaInt)?.ProcessCommandRequestAsync(msg);
                    }
                } else {
                    // The raw string, not the parsed message, is handed on, because
                    // ProcessServerResponse parses it itself and returns it unchanged to the
                    // waiting caller.
                    if (msg.MsgType == NetMsgType.Answer) {
                       (NetInstanceList.FirstOrDefault() as ILorroTiaNet)?.NetMessenger.ProcessServerResponse(aStr);
                    }
                }               
            }
        }
        public override void UpdateLicenseObject(int AObjectID, bool AFlag) { }
    }
    #endregion
}
