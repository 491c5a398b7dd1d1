/*
 * Opens the driver configurator for a device command. It first locks the driver's devices and
 * operation groups, then checks each network instance's driver for reachability and for hardware
 * changes. ControlDevice takes the lock through ConfigLock and asks every connected instance for
 * its configuration through GetConfig, which sends a request over NetMessenger and reads the JSON
 * reply. Parsed configurations of changed hardware are collected by device SDN and handed to the
 * configurator. Unreachable or failing drivers are reported by name in one prompt, and each exit
 * path after a taken lock calls ConfigUnLock.
 */
using System;
using System.Runtime.InteropServices;
using DriverConfig;
using Jaldevan.Bastion.Com;
using TelnoLio.Drivers.BaseDrv;
using ZaryaConfigExt;

using LorroTia.NetProxy;
using TelnoLio.Bastion.IKDv2.Sources;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace LorroTia
{
    /// <summary>
    /// Коммуникационный класс для драйвера 258Zary
    /// </summary>
    [Guid("95CFFEF6-6D5E-40D2-BF0E-AE0AEC6D00BD"),
        ComDefaultInterface(typeof(ILorroTiaNet))]

    [ComVisible(true)]
    public class LorroTiaNet : BaseDrvNet, ILorroTiaNet
    {
        /// <summary>
        /// Built for one host number in the constructor. It is settable, so whatever proxy is
        /// assigned later carries the requests of GetConfig.
        /// </summary>
        public NetHostProxy NetMessenger { get; set; }

        public LorroTiaNet(IBNetManager aNetManager, int aHostNo)
        {
            NetMessenger = new NetHostProxy(aNetManager, aHostNo);
        }

        // вызов конфигурационного класса и вывод сообщений об ошибках при конфигурировании
        public override bool ControlDevice(int aDevice, int aDevType, int aActionCode, string aUserName, TControlSource aAsource, string aParamValue)
        {
            // Only action 0 on device type 0 opens the configurator. Any other command falls
            // through and returns false.
            if (aActionCode == 0 && aDevType == 0)
            {
                int lid = -1;
                try
                {
                    // If the lock fails, ConfigLock has already shown its message, nothing is
                    // opened and the method returns false.
                    if (ConfigLock(out lid))
                    {
                        var driverConfs = new Dictionary<int, string>();
                        // A set, so a driver that fails in both ways, or appears under several
                        // instances, is named only once.
                        var errCommunications = new HashSet<string>();
                        foreach (var local in (OwnerClass as ZaryaClass).NetInstanceList)
                        {
                            var driverDevice = ((IBCore)(OwnerClass.Core as IBCore3)).DeviceManager.GetDriverDevice(local.Port);
                            // A driver that is not connected is not queried at all and is only
                            // listed in the error prompt.
                            if (!((IBSubDeviceExtendedState)driverDevice).IsServerConnected)
                            {
                                errCommunications.Add(driverDevice.Name);
                            }
                            else
                            {
                                try
                                {
                                    // Item1 true means the GUID matched, so the hardware is
                                    // unchanged and Item2 holds only a placeholder that is never
                                    // parsed; null means the driver did not answer.
                                    var config = GetConfig(local.Socket, local.Port);
                                    // A null result, or a reply with null Data, asks whether to go
                                    // on anyway. With a null result and the user going on, the
                                    // check below compares null with false, which is false, so
                                    // nothing is parsed for that driver.
                                    if (config?.Item2 == null)
                                        if (((IZaryaClass)OwnerClass).ZaryaConfig.ShowMessage("Не удалось подключиться к драйверу оборудования\r\nВсё равно запустить конфигуратор?", "Проблема при подключении к драйверу", 48, 1) == 2)
                                        {
                                            ConfigUnLock(lid);
                                            return false;
                                        }
                                    if (config?.Item1 == false)
                                    {
                                        var trd = TConfigParse.ParseConfig(config.Item2, true);
                                        // Only configurations that parse successfully are kept.
                                        // Two instances with the same SDN leave the later one's
                                        // text.
                                        if (trd.Item1) driverConfs[driverDevice.SDN] = trd.Item2;
                                    }
                                }
                                catch (Exception)
                                {
                                    errCommunications.Add(driverDevice.Name);
                                }
                            }
                        }
                        if (errCommunications.Count > 0)
                        {
                            // Picks the Russian plural ending so the text reads "драйвера" for one
                            // name and "драйверов" for several.
                            string s = errCommunications.Count == 1 ? "а" : "ов";
                            if (((IZaryaClass)OwnerClass).ZaryaConfig.ShowMessage( $"Не удалось получить дерево устройств драйвер{s}:\r\n{string.Join(", ", errCommunications.ToArray())}\r\nЗапустить конфигуратор?", "Ошибка подключения к оборудованию", 48, 1) == 2)
                            {
                                ConfigUnLock(lid);
                                // Cancel here releases the lock and ends the command without
                                // opening the configurator.
                                return false;
                            }
                        }
                        if (driverConfs.Count > 0)
                        {
                            // Answer 7 keeps the configurator but drops the collected hardware
                            // configurations. Answer 2 releases the lock and stops, and any other
                            // answer passes them on.
                            switch (((IZaryaClass)OwnerClass).ZaryaConfig.ShowMessage("Конфигурация оборудования не соответствует сохраненным настройкам драйвера\r\nОбновить конфигурацию драйвера?", "Изменения в конфигурации оборудования", 32, 3))
                            {
                                case 7:
                                    driverConfs.Clear();
                                    break;
                                case 2:
                                    ConfigUnLock(lid);
                                    return false;
                            }
                        }
                        try
                        {
                            bool bl = false;
                            if (OwnerClass is IZaryaClass)
                            {
                                // Receives driverConfs, which may be empty when no hardware
                                // changed or the user declined the update.
                                bl = ((IZaryaClass)OwnerClass).ZaryaConfig.Show((IBCore)OwnerClass.Core, TParameters.ZaryaID, driverConfs);
                            }
                            return bl;
                        }
                        finally
                        {
                            ConfigUnLock(lid);
                            // Resetting to -1 keeps the outer catch from unlocking the same id a
                            // second time if an exception passes through here.
                            lid = -1;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A lock still held is released.
                    ConfigUnLock(lid);
                    // Any exception from the loop, the prompts or the configurator ends here and
                    // is logged with the same text, and the method returns false.
                    BastionCommonConst.TLogCommonFunc.ErrorMes($"Не найдена библиотека DriverConfig.dll. Попробуйте переустановить драйвер.: {e.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// Заблокировать внутренние для драйвера объекты перед конфигурированием драйвера.
        /// </summary>
        /// <param name="lockId">Идентификатор транзакции.</param>
        /// <returns>true, если блокирование успешно; false, если блокировка невозможна.</returns>
        public bool ConfigLock(out int lockId)
        {
            // Requests write locks on the devices with the Zarya id and on the operation groups in
            // one call. On failure the lock manager's message is shown to the user.
            var result = (OwnerClass.Core as IBCore3).LockManager.LockEx(
                $"<devices id=\"{TParameters.ZaryaID}\" lockType=\"Write\" /><opsgroups lockType=\"Write\" />",
                out lockId, out string message);
            if (!result) ((IZaryaClass)OwnerClass).ZaryaConfig.ShowMessage(message, "Драйвер УСОО 'Заря'", 48, 0);
            return result;
        }

        /// <summary>
        /// Разблокировать заблокированные объекты
        /// </summary>
        /// <param name="lockId">Идентификатор транзакции.</param>
        public void ConfigUnLock(int lockId)
        {
            // -1 marks "no lock held", so calling this with the initial or reset value does
            // nothing.
            if (lockId != -1) (OwnerClass.Core as IBCore3)?.LockManager.Unlock(lockId);
        }

        /// <summary>
        /// Запрос конфигурации драйвера
        /// </summary>
        public Tuple<bool, string> GetConfig(int socket, int port)
        {
            // Sends a driver-config request with an empty payload and a timeout argument of 60000.
            // A null response means no answer and makes this method return null.
            var response = NetMessenger.SendNetRequest(socket, port, NetRequestType.GetDriverConfig, "", 60000);
            if (response != null)
            {
                var resp = JsonConvert.DeserializeObject<NetMessage>(response);
                // When the GUID did not match, the reply's Data is returned for parsing. When it
                // matched, Data is replaced by fixed text because the caller does not read it.
                if(!resp.MatchedGuid)
                    return new Tuple<bool, string>(resp.MatchedGuid, resp.Data);
                return new Tuple<bool, string>(resp.MatchedGuid, "Matched Guid");
            }
            return null;

        }

        /// <summary>
        /// Limit notifications are accepted and ignored.
        /// </summary>
        public override void ReceiveLimit(int AModuleCID, int aCount)
        {
        }

        /// <summary>
        /// Событие: изменился объект в условиях лицензирования
        /// </summary>
        /// <param name="AObjectID">идентификатор объекта</param>
        /// <param name="aFlag">true - лицензия на объект предоставлена</param>
        public override void UpdateLicenseObject(int AObjectID, bool aFlag)
        {
        }
    }
}
