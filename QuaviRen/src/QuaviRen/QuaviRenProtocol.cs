/*
 * Keeps a device tree and connection settings, and runs a polling HTTP client over them that also
 * carries control commands to controllers. QuaviRenProtocol owns the device list and connection
 * data and hands both by reference to a new ZaryaHttpClient in StartTcpListener. Until then,
 * commands return false, config queries return null and date sync does nothing. Requests to
 * activate lanterns first pass CheckDisableDayAlarm. That check follows ParentSdn links to
 * controllers with DisableDaylight set and allows activation only if an inactive light sensor
 * hangs below each of them. The enums and constant tables give the numeric device types, states
 * and commands that both classes compare against or send.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QuaviRen;

namespace QuaviRen
{
    /// <summary>
    /// AES helpers for strings, plus a helper that builds a Basic-style credential string.
    /// </summary>
    internal static class TEncryptorDecryptor
    {
        /// <summary>
        /// Used whenever a caller passes no key. Its byte length must be a valid AES key size, or
        /// setting Key throws.
        /// </summary>
        static readonly byte[] FKey = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
        /// <summary>
        /// Each call makes a fresh random IV, so the same text gives different output each time.
        /// The result is Base64 of the IV followed by the ciphertext, using the Aes.Create defaults
        /// of CBC and PKCS7 padding. Example: a 5-byte UTF-8 input pads to one 16-byte block; with
        /// the 16-byte IV that is 32 bytes, or 44 Base64 characters.
        /// </summary>
        public static string Encrypt(string AValue, byte[] ANewKey = null)
        {
            using (System.Security.Cryptography.Aes AesObject = System.Security.Cryptography.Aes.Create())
            {
                AesObject.GenerateIV();
                if (ANewKey != null)
                {
                    AesObject.Key = ANewKey;
                }
                else
                {
                    AesObject.Key = FKey;
                }

                byte[] inputArray = System.Text.Encoding.UTF8.GetBytes(AValue);
                using (ICryptoTransform encryptor = AesObject.CreateEncryptor())
                {
                    byte[] tmp = AesObject.IV.Concat(encryptor.TransformFinalBlock(inputArray, 0, inputArray.Length)).ToArray();
                    return System.Convert.ToBase64String(tmp, 0, tmp.Length);
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt and needs the same key it used. An empty string comes back unchanged.
        /// Null fails in FromBase64String. A decoded input shorter than 16 bytes fails in
        /// Array.Copy. A wrong key or altered data normally fails on padding in
        /// TransformFinalBlock.
        /// </summary>
        public static string Decrypt(string AValue, byte[] ANewKey = null)
        {
            if (AValue == "")
            {
                return AValue;
            }

            byte[] cipherText = Convert.FromBase64String(AValue);
            using (Aes aesAlg = Aes.Create())
            {
                if (ANewKey != null)
                {
                    aesAlg.Key = ANewKey;
                }
                else
                {
                    aesAlg.Key = FKey;
                }

                // The first 16 bytes are the IV that Encrypt placed in front; 16 is the AES block
                // size.
                byte[] IV = new byte[16];
                Array.Copy(cipherText, IV, 16);
                aesAlg.IV = IV;

                byte[] cipherTextDecrypt;
                cipherTextDecrypt = new byte[cipherText.Length - 16];
                Array.Copy(cipherText, 16, cipherTextDecrypt, 0, cipherText.Length - 16);

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                {
                    byte[] tmp = decryptor.TransformFinalBlock(cipherTextDecrypt, 0, cipherTextDecrypt.Length);
                    return System.Text.Encoding.UTF8.GetString(tmp);
                }
            }
        }

        /// <summary>
        /// Joins login and password as "login:password", encodes it as UTF-8 and returns it as
        /// Base64. For example, "a" and "b" give "YTpi". If either part is empty, the result is an
        /// empty string.
        /// </summary>
        private static string GetEncodedCredentials(string ALogin, string APassword)
        {
            if (ALogin != "" && APassword != "")
            {
                string mergedCredentials = $"{ALogin}:{APassword}";
                byte[] byteCredentials = UTF8Encoding.UTF8.GetBytes(mergedCredentials);
                return Convert.ToBase64String(byteCredentials);
            }

            return "";
        }
    }

    /// <summary>
    /// One node of the device tree. A device points to its parent by putting the parent's Sdn in
    /// ParentSdn, and the lookups in both classes follow these links. DevType is compared against
    /// both TDrvProtDevTypes and ZaryaDevTypes numbers.
    /// </summary>
    public class ZaryaDevice
    {
        /// <summary>
        /// The key other devices store in ParentSdn. The lookups take the first match, so duplicate
        /// values hide later devices.
        /// </summary>
        public int Sdn { get; set; }

        public string Name { get; set; }

        public int ID { get; set; }

        public int DevType { get; set; }

        /// <summary>
        /// For a controller, this is sent as the address= query value. For the target device of
        /// ExecuteCommand, it is sent as commandparameter3.
        /// </summary>
        public int Address { get; set; }

        public int GroupAddress { get; set; }

        public int ParentSdn { get; set; }

        public int eventTimeout { get; set; }

        /// <summary>
        /// When set on a controller, lantern activation under it is allowed only if
        /// CheckLightSensorByController finds an inactive light sensor.
        /// </summary>
        public bool DisableDaylight { get; set; }

        /// <summary>
        /// Selects commandparameter2 in ChangeSensorState: true sends 1, false sends 2.
        /// </summary>
        public bool LightSensorEmulation { get; set; }

        public bool IsActive { get; set; }

        public bool? IsConnected { get; set; }

        public int CurrentState { get; set; }
        /// <summary>
        /// GetStatusAsync picks the controllers to poll by this field equal to ZaryaDevTypes.KLS
        /// (2), not by DevType.
        /// </summary>
        public int Item_type;
    }

    /// <summary>
    /// Entry point for the host. StartTcpListener must run before commands, date sync or config
    /// queries do anything, and StopTcpListener ends the polling loop.
    /// </summary>
    public class QuaviRenProtocol : IDisposable
    {
        private IZaryaEvents FEvents;
        private ZaryaHttpClient _httpControlAgent;
        /// <summary>
        /// Guid.Empty until SetNewConfigGUID is called. GetConfigGuid compares the controller's
        /// GUID against it.
        /// </summary>
        private Guid _configGuidInDb;

        private CancellationTokenSource _cts;

        /// <summary>
        /// This same list instance is given to the client at start. Devices added or changed in it
        /// later are seen by the next poll, but assigning a new list after start is not.
        /// </summary>
        public List<ZaryaDevice> DeviceList { get; set; }

        public TConnectionData ConnectionData { get; set; }

        public QuaviRenProtocol(IZaryaEvents AEvents)
        {
            FEvents = AEvents;
            DeviceList = new List<ZaryaDevice>();
            ConnectionData = new TConnectionData();
        }

        /// <summary>
        /// Creates a new cancellation source and client on each call and starts polling. With a
        /// null DeviceList nothing starts and IsSdkConnected stays false.
        /// </summary>
        public void StartTcpListener()
        {
            if(DeviceList != null)
            {
                _cts = new CancellationTokenSource();
                _httpControlAgent = new ZaryaHttpClient(ConnectionData, DeviceList, FEvents);
                _httpControlAgent.Start(_cts);
            }
        }

        /// <summary>
        /// Cancels before stopping, so the loop sees the token after its next 300 ms delay.
        /// Clearing both fields makes later commands return false. It can be called when nothing
        /// was started.
        /// </summary>
        public void StopTcpListener()
        {
            _cts?.Cancel();
            if (_httpControlAgent != null)
                _httpControlAgent.Stop();
            _httpControlAgent = null;
            _cts = null;
        }

        /// <summary>
        /// The client sets Connected from inside its background task, so this can read false
        /// briefly after StartTcpListener.
        /// </summary>
        public bool IsSdkConnected()
        {
            return _httpControlAgent != null && _httpControlAgent.ConnectionState == ServerState.Connected;
        }

        public void SetNewConfigGUID(Guid newGuid)
        {
            _configGuidInDb = newGuid;
        }

        /// <summary>
        /// Returns false only when polling is not started or a daylight check fails. True means the
        /// request was started, not that it succeeded, because the client calls are not awaited.
        /// Outputs, alarm inputs and DevType 12 get a direct device command. Lamps and DevType 13
        /// get the same, except that LanternActive must first pass CheckDisableDayAlarm. Every
        /// other device is treated as a controller.
        /// </summary>
        public bool ExecuteControlCommand(ZaryaDevice device, int aAction)
        {
            if (_httpControlAgent != null)
            {
                if(device.DevType == TDrvProtDevTypes.tpOut || device.DevType == TDrvProtDevTypes.tpAlarmInput || device.DevType == 12)
                {
                    _httpControlAgent.ExecuteCommand((BastionZaryaCommands)aAction, device);
                    return true;
                }

                if(device.DevType == TDrvProtDevTypes.tpLamp || device.DevType == 13)
                {
                    if(aAction == (int)BastionZaryaCommands.LanternActive)
                    {
                        if (!CheckDisableDayAlarm(device))
                            return false;
                    }

                    _httpControlAgent.ExecuteCommand((BastionZaryaCommands)aAction, device);
                    return true;
                }

                // AllControllerLanternsActive is the command for a controller. The daylight check
                // runs here, before the command is mapped below.
                if(aAction == (int)BastionZaryaCommands.AllControllerLanternsActive)
                {
                    if (!CheckDisableDayAlarm(device))
                        return false;
                }

                // Values 10 to 12 become ChangeAllLanternsState, with the value as the lantern
                // state byte; for example, aAction 10 sends state 10. AllControllerLanternsActive
                // is also 12, so after its check it goes this way with state 12. Any other value
                // is cast straight to CtrlCommands; for example, 1 becomes Restart.
                if (aAction >= (int)CtrlCommands.LanternStateOff && aAction <= (int)CtrlCommands.LanternStateMax)
                    _httpControlAgent.ExecuteControllerCommand(CtrlCommands.ChangeAllLanternsState, device, (byte)aAction);
                else
                    _httpControlAgent.ExecuteControllerCommand((CtrlCommands)aAction, device);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends SetDateTime to each device whose DevType is tpCU (5), one request per controller,
        /// none awaited. It does nothing if polling is not started.
        /// </summary>
        public void SyncDateTime()
        {
            if(_httpControlAgent != null)
            {
                List<ZaryaDevice> devices = DeviceList.Where(c => c.DevType == TDrvProtDevTypes.tpCU).ToList();
                foreach (var device in devices)
                {
                    _httpControlAgent.ExecuteControllerCommand(CtrlCommands.SetDateTime, device);
                }
            }
        }

        /// <summary>
        /// Null when polling is not started. Otherwise the client blocks until the HTTP request
        /// finishes or throws.
        /// </summary>
        public string GetConfig()
        {
            return _httpControlAgent?.GetConfig();
        }

        /// <summary>
        /// Item1 is the GUID the controller reports, and Item2 says whether it equals the GUID last
        /// given to SetNewConfigGUID. The client returns Guid.Empty for an unsuccessful reply, so
        /// if no GUID was ever set, both are Empty and Item2 is true. Null when not started.
        /// </summary>
        public Tuple<Guid, bool> GetConfigGuid()
        {
            if (_httpControlAgent != null)
            {
                Guid configGuid = _httpControlAgent.GetConfigGuid();
                if (_configGuidInDb == configGuid)
                    return new Tuple<Guid, bool>(configGuid, true);
                else
                    return new Tuple<Guid, bool>(configGuid, false);
            }
            return null;
        }

        /// <summary>
        /// Returns false as soon as one relevant controller lacks an inactive light sensor, and
        /// true otherwise. A controller (tpCU) with DisableDaylight has itself and every device
        /// sharing its ParentSdn checked, whatever their own flag. Any other device climbs two
        /// parent levels, lantern to group to net group. Then the devices that share the net
        /// group's parent and have DisableDaylight set are checked.
        /// </summary>
        public bool CheckDisableDayAlarm(ZaryaDevice dev)
        {
            if (dev.DevType == TDrvProtDevTypes.tpCU) //Controller
            {
                if (dev.DisableDaylight)
                {
                    // This includes dev itself, since it has the same ParentSdn.
                    var kls = DeviceList.Where(c => c.ParentSdn == dev.ParentSdn).ToList();
                    foreach (var device in kls)
                    {
                        if (!CheckLightSensorByController(device))
                            return false;
                    }
                }
                return true;
            }
            else      //Lantern
            {
                // If the parent or grandparent is missing, no check runs and the method returns
                // true.
                ZaryaDevice lanternGr = DeviceList.Where(c => c.Sdn == dev.ParentSdn).FirstOrDefault();
                if(lanternGr != null)
                {
                    ZaryaDevice netGroup = DeviceList.Where(c => c.Sdn == lanternGr.ParentSdn).FirstOrDefault();
                    if(netGroup != null)
                    {
                        var kls = DeviceList.Where(c => c.ParentSdn == netGroup.ParentSdn).ToList();
                        if(kls.Any())
                        {
                            foreach (var dv in kls)
                            {
                                if (dv.DisableDaylight)
                                {
                                    if (!CheckLightSensorByController(dv))
                                        return false;
                                }
                            }
                        }
                    }
                }
                return true;
            }
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// True only if some LightSensor (DevType 12) whose parent is a direct child of this device
        /// has Address 12 and IsActive false. Otherwise false, including when there is no such
        /// sensor. Example: controller Sdn 1, a child Sdn 5 with ParentSdn 1, and a sensor with
        /// ParentSdn 5, Address 12 and IsActive false gives true.
        /// </summary>
        private bool CheckLightSensorByController(ZaryaDevice device)
        {
            List<ZaryaDevice> children = DeviceList.Where(k => k.ParentSdn == device.Sdn).ToList();
            List<ZaryaDevice> lightSensors = DeviceList.Where(k => k.DevType == (int)ZaryaDevTypes.LightSensor).ToList();

            foreach (var lightSensor in lightSensors)
            {
                if (children.FirstOrDefault(c => c.Sdn == lightSensor.ParentSdn) == null)
                    continue;

                if(lightSensor?.Address == 12)          //lightsensor
                    if (!lightSensor.IsActive)
                        return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The client reads HostIp and HostHttpPort from this shared instance on each request, so
    /// changes apply to the next request.
    /// </summary>
    public class TConnectionData
    {
        public string HostIp { get; set; }

        public int HostHttpPort { get; set; }

        public string DrvCryptoCode { get; set; }

        public string ControlCmdPassword { get; set; }
    }

    /// <summary>
    /// The client calls OnEvent after each command. It passes the device Sdn, the command number as
    /// AMsgID, and the reply time, or DateTime.Now when no controller is found.
    /// </summary>
    public interface IZaryaEvents
    {
        void OnEvent(int ADevSDN, int AMsgID, DateTime ADateTime, int aDevState = 0);

        void OnState(int ADevSDN, int AState);
    }

    public enum BastionInputStates
    {
        Alarm = 18,
        Normal = 19,
        Fail = 20,
        ShortCircuit = 21,
        LightSensorNormal = 32,
        LightSensorActive = 33,
    }

    public enum BastionKLSZaryaStates
    {
        ConnectionViolation = 5,
        Connected = 6,
        KlsHardwareError = 24,
        Disconnected = 27,
        OutActive = 52,
        OutNormal = 53,
    }

    public enum BastionLanternStates
    {
        LanternOn = 1,
        HardwareError = 2,
        SoftwareError = 3,
        OverHeat = 4,
        Disconnected = 5,
        Connected = 6,
        NoLantern = 7,
        LanternSensOff = 20,
        LanternSensOn = 21,
        LanternOff = 22,
        LanternActive = 23,
        TemperatureSensorError = 104,
    }

    /// <summary>
    /// ExecuteControlCommand casts incoming integers to this type, and ExecuteCommand sends the
    /// number as commandparameter1.
    /// </summary>
    public enum BastionZaryaCommands
    {
        LanternOff = 2,
        LanternOn = 3,
        LanternActive = 4,
        OutActive = 5,
        OutNormal = 6,
        Arm = 7,
        Disarm = 8,
        AllControllerLanternsActive = 12,
        SensorStateNormal = 20,
        SensorStateActive = 21
    }

    [Flags]
    public enum CUErrors
    {
        None = 0,
        CaseOpen = 7,
        CaseClose = 8,
        HardwareFailure = 101,
        HardwareConnectionFailure = 102,
        HardwareRtcFailure = 104,
        HardwareMemoryFailure = 108,
        ErrorWriteMemory = 116,
        NetOverflow = 132,
        LanterConnectionError = 164
    }

    public enum ChangesKind
    {
        DeviceFaults = 1,
        SystemChanges,
        SystemNotify
    }

    /// <summary>
    /// Values 10 to 12 act as lantern state levels rather than commands, and ExecuteControlCommand
    /// maps them to ChangeAllLanternsState.
    /// </summary>
    public enum CtrlCommands
    {
        Restart = 1,
        SetDateTime,
        ChangeSensorState,
        ChangeAllLanternsState,
        ChangeDevState,
        LanternStateOff = 10,
        LanternStateMin,
        LanternStateMax,
        SensorStateNormal = 20,
        SensorStateActive = 21,
    }

    public enum InputCommand
    {
        MonitoringOn = 30,
        MonitoringOff
    }

    public enum InputTrainState
    {
        Unknown,
        IsActive = 20,
        Alarm,
        Fail,
        ShortCircuit
    }

    public enum KlsMonitoring
    {
        Unknown,
        Allowed = 30,
        Disallowed
    }

    public enum KlsOutputMonitoring
    {
        Unknown,
        Normal = 20,
        IsActive
    }

    public enum KlsState
    {
        Unknown,
        Disconnected = 2,
        Connected
    }

    public enum LanterInputState
    {
        Normal = 20,
        IsActive
    }

    public enum LanterMode
    {
        Unknown,
        TurnedOff = 10,
        DutyMode,
        AlarmMode
    }

    [Flags]
    public enum LantersErrors
    {
        None = 0,
        HardwareError = 1,
        SoftwareError = 2,
        TempSensorFailure = 4,
        Overheat = 8
    }

    public enum LantersStates
    {
        Unknown,
        NoLanter = 1,
        Disconnected,
        Connected
    }

    public enum OutputCommand
    {
        Normal = 20,
        Active = 21
    }

    public enum ServerState
    {
        Disconnected,
        Connected,
        ConnectionError,
        ConnectionLose
    }

    internal static class TBastionDevStates
    {
        public const Int32 pstUnknown = 0; //Неизвестно

        public const Int32 pstNormal = 1; //Норма

        public const Int32 pstNot = 2; //Нет датчика

        public const Int32 pstNotActive = 3; //Сигнала нет  !!!

        public const Int32 pstAlarm = 4; //Тревога

        public const Int32 pstTrouble = 5; //Неисправность

        public const Int32 pstAlarmIn = 6; //Тревога НО

        public const Int32 pstAlarmOut = 7; //Тревога НЗ

        public const Int32 pstAlarmInLimit = 8; //Тревога НО (добавлено учитывать МЗ)

        public const Int32 pstAlarmOutLimit = 9; //Тревога НЗ (добавлено учитывать МЗ)

        public const Int32 pstCrack = 10; //Вибрация

        public const Int32 pstCrackLimit = 11; //Вибрация (добавлено учитывать МЗ)

        public const Int32 pstIn = 12; //Вход норм

        public const Int32 pstInLimit = 13; //Вход норм

        public const Int32 pstNormLimit = 14; //Норма. Сигнал есть (добавлено учитывать МЗ)

        public const Int32 pstNotLimit = 15; //Сигнала нет (добавлено учитывать МЗ)

        public const Int32 pstNotLockLimit = 16; //Норма. Открыт (добавлено учитывать МЗ)

        public const Int32 pstOpen = 17; //Открыт

        public const Int32 pstOpened = 18; //Открыт

        public const Int32 pstOpenLimit = 19; //Открыт (добавлено учитывать МЗ)

        public const Int32 pstOut = 20; //Выход норм

        public const Int32 pstOutLimit = 21; //Выход норм (добавлено учитывать МЗ)

        public const Int32 pstTroubleClose = 22; //Не закрыто

        public const Int32 pstTroubleCloseLimit = 23; //Не закрыто (добавлено учитывать МЗ)

        public const Int32 pstTroubleOpen = 24; //Не открыт

        public const Int32 pstTroubleOpenLimit = 25; //Не открыт (добавлено учитывать МЗ)

        public const Int32 pstAlarmOpenHalf = 26; //!!! Реле в зоне \"Тревога\". Замок в положении \"Под напряжением\"

        public const Int32 pstAlarmOpenHalfLimit = 27; //!!! Реле в зоне \"Тревога\". Замок в положении \"Под напряжением\" (добавлено учитывать МЗ)

        public const Int32 pstAlarmNotLock = 28; //!!! Реле в зоне \"Тревога\". Замок в положении \"Не под напряжением\"

        public const Int32 pstOpenHalf = 29; //!!! Реле в зоне \"Норма\". Замок в положении \"Под напряжением\"

        public const Int32 pstOpenHalfLimit = 30; //!!! Реле в зоне \"Норма\". Замок в положении \"Под напряжением\" (добавлено учитывать МЗ)

        public const Int32 pstOn = 31; //Включено

        public const Int32 pstOff = 32; //Выключено

        public const Int32 pstNotReady = 33; //Не взят/снят

        public const Int32 pstActive = 34; //Взят/Снят

        public const Int32 pstLock = 35; //Замкнут

        public const Int32 pstNotLock = 36; //Разомкнут

        public const Int32 pstInForce = 37; //Вход форсажа

        public const Int32 pstOutForce = 38; //Выход форсажа

        public const Int32 pstAlarmTrouble = 39; //Тревога и неисправность

        public const Int32 pstEntry = 40; //Вход открыт

        public const Int32 pstRecord = 41; //Подлежит стиранию!

        public const Int32 pstLockedNormal = 42; //Зона взята. Норма

        public const Int32 pstNormalLocked = 43; //Зона снята. Норма

        public const Int32 pstOpenNormal = 44; //Зона открыта для входа/выхода

        public const Int32 pstNormalOpen = 45; //Зона закрыта. Норма

        public const Int32 pstOpenLocked = 46; //Зона взята. Вход/выход

        public const Int32 pstLockedOpen = 47; //Зона снята. Вход/выход

        public const Int32 pstHalfArmed = 48; //Зона в режиме Частичного снятия

        public const Int32 pstPreAlarm = 49; //Pre-тревога
    }

    /// <summary>
    /// Some names share a value, three at 0x00 and two at 0x0B, so a DevType comparison cannot tell
    /// them apart. The literals 12 and 13 tested against DevType elsewhere are equal to tpZone and
    /// tpPart here.
    /// </summary>
    public static class TDrvProtDevTypes
    {
        public const int tpSystem = 0x00;
        public const int tpUser = 0x00; //Ползователь

        public const int tpDriverDevice = 0x00;// Устройство создано в режиме AutoDrvAdd=true

        public const int tpCamera = 0x01; //Камера ТВ
        public const int tpMCam = 0x02; //Видеомонитор

        public const int tpDoor = 0x03; //Дверь
        public const int tpGate = 0x04; //Ворота

        public const int tpCU = 0x05; //Контроллер
        public const int tpAlarmInput = 0x06; //Вход
        public const int tpDetMet = 0x07; //ИО пож.
        public const int tpFlame = 0x08; //ИО силовых подстанций
        public const int tpKey = 0x09; //Кнопка
        public const int tpOut = 0x0A; //Выход

        public const int tpPlan = 0x0B; //План
        public const int tpMap = 0x0B; //План

        public const int tpZone = 0x0C; //Зона
        public const int tpPart = 0x0D; //Шлейф

        public const int tpAdrSmoke = 0x0E; //Дым ИПД
        public const int tpAdrHeat = 0x0F; //Температура ИПТ
        public const int tpAdrFireKey = 0x10; //ИПР
        public const int tpAdrSubZone = 0x11; //Адрес. Подзона РШС

        public const int tpFireGroup = 0x12; //Группа пож. адрес. извещателей

        public const int tpReader = 0x13; //Считыватель
        public const int tpKeyboard = 0x14; //Клавиатура

        public const int tpAlarmZone24h = 0x15; //Зона 24 часа
        public const int tpTurnstation = 0x16; //Турникет

        public const int tpMonitorModule = 0x17; //Модуль мониторинга
        public const int tpControlModule = 0x18; //Модуль управления
        public const int tpGateway = 0x19; //Gateway

        public const int tpServer = 0x1A; //Сервер
        public const int tpPartsGroup = 0x1B; //Группа шлейфов

        public const int tpElsysMBNet = 0x1C; //Сеты
        public const int tpOper = 0x1D; //Оператор
        public const int tpPanelUser = 0x1E; //Пользователь панели

        public const int tpLocalPart = 0x1F; //Локальный шлейф

        public const int tpAddressDevice = 0x20; //Адресное устройство

        public const int tpRROP = 0x21; //Радиочаcтотный охр. пир.

        public const int tpGlobalPart = 0x22; //Глобальный шлейф

        public const int tpBRoute = 0x23; //Маршрут тревоги
        public const int tpBCheckpoint = 0x24; //Контрольная точка маршрута

        public const int tpVirtual1 = 0x25; //Виртуальное устройство 1
        public const int tpVirtual2 = 0x26; //Виртуальное устройство 2
        public const int tpVirtual3 = 0x27; //Виртуальное устройство 3

        public const int tpElsysMBESubNet = 0x28; //Сеть модуль
        public const int tpElsysMBEDevice = 0x29; //Потребитель в сети модуль
        public const int tpSerialPort = 0x2A; //Серийный порт

        public const int tpGroup = 0x2B; //Группа устройств

        public const int tpCUEsa = 0x2C; //КШС
        public const int tpCUMesa = 0x2D; //КМ-ШС

        public const int tpScript = 0x2E; //Драйвер
        public const int tpOPSGroup = 0x2F;// Группа ОПС

        public const int tpLamp = 0x30; //Лампа

        public const int tpEmpty = 0xFF; //Нет устройства
    }

    public enum ZaryaDevTypes
    {
        KLS = 2,
        Lanter,
        LanterGroup,
        Line,
        NetGroup,
        Input,
        Output,
        Tamper = 11,
        LightSensor,
    }

    /// <summary>
    /// Implicit values: KlsInputTrain 6, LanterModes 12, LanterInputTrain 13.
    /// </summary>
    public enum ZaryaStateGroups
    {
        KlsConnection = 1,
        KlsInputMonitoring = 5,
        KlsInputTrain,
        KlsOutput = 8,
        LanterConnection = 11,
        LanterModes,
        LanterInputTrain
    }
}
