/*
 * Converts this driver's device tree in the Bastion database to a newer layout, at most once per
 * database. ConvertDBToNewFormat reads a DBDataVersion marker on the driver root device, collects
 * the root's group, server and serial-port children, deletes the second group and the first port,
 * and passes the server and the first group to UpdateData. UpdateData resets the server's
 * parameters to fixed defaults, builds a lines group with one line and a network-groups node under
 * the server, and writes ID, ItemType, Name, DevType and Address parameters on the controllers and
 * their lamps, sections, inputs and outputs. It then moves the controllers group under the new
 * line, saves the tree and reloads the driver configuration. The marker is written only after
 * UpdateData returns true, so a failed attempt is retried on the next call.
 */
using BastionCommonConst;
using System;
using System.Collections.Generic;
using Jaldevan.Bastion.Com;
using TelnoLio.Drivers.BaseDrv;
using TelnoLio.Bastion.IKDv2;

namespace LorroTia
{
    public partial class TZaryaInt : BaseDrvInst, IZaryaInt, QuaviRen.IZaryaEvents
    {
        /// <summary>
        /// Конвертация конфигурации драйвера в новый формат
        /// </summary>
        public void ConvertDBToNewFormat()
        {
            // The driver root is looked up by this instance's port; when it is null the method
            // returns without logging or changing anything.
            IBSubDevice DrvRootDev = Core.DeviceManager.GetDriverDevice(this.Port);
            if (DrvRootDev != null)
            {
                try
                {
                    //Проверяем была ли конвертация
                    String version = (DrvRootDev.SpecificParams as IBSpecificParams)?.ReadStr("DBDataVersion", "0");
                    // A DBDataVersion above zero means this database was already converted, so the
                    // step runs only once; a value that is not a number throws and the catch below
                    // logs it.
                    if (int.Parse(version) > 0)
                    {
                        // Returning here leaves the tree untouched, so every later call after a
                        // successful conversion is cheap.
                        return;
                    }
                    // Children of type 43 are read before anything is removed; entry 0 is kept as
                    // the controllers group and entry 1, if there is one, is deleted below.
                    IBUnknownList deviceGroups = GetChildDeviceList(DrvRootDev, TBastionDevTypes.tpGroup, 1);
                    //Группа драйверов
                    IBUnknownList servers = GetChildDeviceList(DrvRootDev, TBastionDevTypes.tpServer, 1);
                    // The first serial port is removed from the root below, and UpdateData builds
                    // a new line device under the server to hold the controllers instead.
                    IBUnknownList slots = GetChildDeviceList(DrvRootDev, TBastionDevTypes.tpSerialPort, 1);
                    // A missing or empty list of type 42 means there is nothing to convert and
                    // DBDataVersion stays unset; so does a tree without the server group (type 26)
                    // or the controllers group (type 43), before anything is removed.
                    if (slots == null) return;
                    if (slots.Count > 0 && servers.Count > 0 && deviceGroups.Count > 0)
                    {
                        // Only the first serial port is taken; any further ports stay under the
                        // root unchanged.
                        IBSubDevice slot = slots[0] as IBSubDevice;
                        // Only the group at index 1 is removed; groups past index 1, if any, are
                        // left under the root.
                        if (deviceGroups.Count > 1) DrvRootDev.RemoveChild(deviceGroups[1] as IBSubDevice);
                        // The slot is removed before UpdateData runs, so a later failure in
                        // UpdateData does not bring it back.
                        DrvRootDev.RemoveChild(slot);

                        // UpdateData reads the server from index 0 and the controllers group from
                        // index 1, so the two Add calls must keep this order.
                        List<IBSubDevice> drv = new List<IBSubDevice>();
                        if (servers != null) drv.Add(servers[0] as IBSubDevice);
                        if (deviceGroups != null) drv.Add(deviceGroups[0] as IBSubDevice);

                        // The version is written only when UpdateData succeeds, so an early return
                        // or a failure there leaves DBDataVersion unset.
                        if (UpdateData(ref drv))
                            (DrvRootDev.SpecificParams as IBSpecificParams)?.WriteStr("DBDataVersion", "1");
                    }
                    else
                        return;
                }
                catch (Exception ex)
                {
                    // Exceptions from parsing the marker, list access or UpdateData's index checks
                    // are logged here with their message, and DBDataVersion stays unwritten, so
                    // Reload tries the conversion again next time.
                    Logs.ErrorEvent($"DrvSDN={Port} Ошибка при конвертировании конфигурации: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Rebuilds the server subtree and renumbers the controllers group. It returns false
        /// without changes when either list entry is null, true after saving and reloading, and
        /// false with a log entry when a step throws; edits made before the exception are not
        /// undone by this method.
        /// </summary>
        private bool UpdateData(ref List<IBSubDevice> aDrv)
        {
            // These two index reads sit outside the try, so a list with fewer than two entries
            // throws to the caller instead of returning false.
            IBSubDevice server = aDrv[0];
            if (server == null) return false;
            IBSubDevice controllersGroup = aDrv[1];
            if (controllersGroup == null) return false;
            try
            {
                (server.SpecificParams as IBSpecificParams)?.Reset();
                (server.SpecificParams as IBSpecificParams)?.WriteStr(TXMLParam.IP, "127.0.0.1");
                (server.SpecificParams as IBSpecificParams)?.WriteStr(TXMLParam.PortHTTP, "8080");
                (server.SpecificParams as IBSpecificParams)?.WriteStr(TXMLParam.PortTCP, "8081");
                (server.SpecificParams as IBSpecificParams)?.WriteStr(TXMLParam.DriverKey, "");
                (server.SpecificParams as IBSpecificParams)?.WriteStr(TXMLParam.PassForDigest, "");
                (server.SpecificParams as IBSpecificParams)?.WriteStr("GUID", "");
                (server.SpecificParams as IBSpecificParams)?.WriteStr("Name", "Сервер интеграции");
                (server.SpecificParams as IBSpecificParams)?.WriteStr("DevType", "Сервер");
                (server.SpecificParams as IBSpecificParams)?.WriteStr("Address", "1");
                // The device's own Address and Name are set to the same values as the Address and
                // Name parameters written just above.
                server.Address = 1;
                server.Name = "Сервер интеграции";
                // Two children are added, a group and a device of type 40; the code below reaches
                // them as Childs[0] and Childs[1] in that order.
                server.AddChild(TBastionDevTypes.tpGroup, true);
                server.AddChild(40, true);
                (server.Childs[0] as IBSubDevice).Address = 2;
                (server.Childs[0] as IBSubDevice).Name = "Линии связи RS-485";
                IBSpecificParams linesSpec = (IBSpecificParams)(server.Childs[0] as IBSubDevice)?.SpecificParams;
                linesSpec?.WriteStr("Name", "Линии связи");
                linesSpec?.WriteStr("DevType", "Группа устройств");
                linesSpec?.WriteStr("Address", "2");
                (server.Childs[1] as IBSubDevice).Address = 8;
                (server.Childs[1] as IBSubDevice).Name = "Сетевые группы";
                // The second new child becomes the network groups node at address 8, with matching
                // Name, DevType and Address parameters.
                IBSpecificParams netGrpSpec = (IBSpecificParams)(server.Childs[1] as IBSubDevice)?.SpecificParams;
                netGrpSpec?.WriteStr("Name", "Сетевые группы");
                netGrpSpec?.WriteStr("DevType", "Сетевая группа");
                netGrpSpec?.WriteStr("Address", "8");
                // One group is added under the lines group and becomes "Линия связи 1" at address
                // 1; its COM port and baud rate parameters are written empty.
                IBSubDevice linesGrp = server.Childs[0];
                linesGrp.AddChild(TBastionDevTypes.tpGroup, true);
                // This new line device becomes the parent of the controllers group at the end of
                // the method.
                IBSubDevice slot = (linesGrp.Childs[0] as IBSubDevice);
                slot.Address = 1;
                slot.Name = "Линия связи 1";
                var slotSpec = slot.SpecificParams as IBSpecificParams;
                slotSpec?.WriteStr("ID", "");
                slotSpec?.WriteStr("ItemType", "");
                slotSpec?.WriteStr("COMPort", "");
                slotSpec?.WriteStr("BaudRate", "");
                slotSpec?.WriteStr("Name", "Линии связи");
                slotSpec?.WriteStr("DevType", "Группа устройств");
                slotSpec?.WriteStr("Address", "1");
                var con = (controllersGroup?.SpecificParams as IBSpecificParams);
                // The controllers group is renumbered to address 3, between the lines group at 2
                // and the network groups at 8.
                controllersGroup.Address = 3;
                con?.WriteStr("Name", "Контроллеры");
                con?.WriteStr("DevType", "Группа устройств");
                con?.WriteStr("Address", "3");
                // Each controller child of the group gets ItemType 2 and its current Name and
                // Address copied into parameters, while ID, IPAddr and the two flags are written
                // empty.
                IBUnknownList list = GetChildDeviceList(controllersGroup, TBastionDevTypes.tpCU, 1);
                for (int i = 0; i < list.Count; i++)
                {
                    IBSubDevice controller = list[i] as IBSubDevice;
                    if (controller != null)
                    {
                        IBSpecificParams prtParams = controller.SpecificParams as IBSpecificParams;
                        prtParams.WriteStr("ID", "");
                        prtParams.WriteStr("ItemType", "2");
                        prtParams.WriteStr("IPAddr", "");
                        prtParams.WriteStr("DisableDayAlarm", "");
                        prtParams.WriteStr("LightSensorEmulation", "");
                        prtParams.WriteStr("Name", controller.Name);
                        prtParams.WriteStr("DevType", "Контроллер");
                        prtParams.WriteStr("Address", controller.Address.ToString());
                    }
                    // Each child of a controller is matched by its Name and given a fixed address:
                    // lamps 6, lamp groups 7, inputs 4, outputs 5; a child with any other name is
                    // left unchanged.
                    IBUnknownList list1 = GetChildDeviceList(controller, -1, 0);
                    for (int j = 0; j < list1.Count; j++)
                    {
                        switch ((list1[j] as IBSubDevice).Name)
                        {
                            case "Светильники":
                                (list1[j] as IBSubDevice).Address = 6;
                                IBSpecificParams specific = (list1[j] as IBSubDevice).SpecificParams as IBSpecificParams;
                                specific.WriteStr("Name", (list1[j] as IBSubDevice).Name);
                                specific.WriteStr("DevType", "Группа устройств");
                                specific.WriteStr("Address", (list1[j] as IBSubDevice).Address.ToString());
                                // Lamps are written with ItemType 3 and an empty GroupAddress,
                                // keeping their own Name and Address.
                                IBUnknownList lampList = GetChildDeviceList((list1[j] as IBSubDevice), TBastionDevTypes.tpLamp, 1);
                                for (int l = 0; l < lampList.Count; l++)
                                {
                                    IBSubDevice lamp = lampList[l] as IBSubDevice;
                                    if (lamp != null)
                                    {
                                        IBSpecificParams lampSpec = lamp.SpecificParams as IBSpecificParams;
                                        lampSpec.WriteStr("ID", "");
                                        lampSpec.WriteStr("ItemType", "3");
                                        lampSpec.WriteStr("GroupAddress", "");
                                        lampSpec.WriteStr("Name", lamp.Name);
                                        lampSpec.WriteStr("DevType", "Светильник");
                                        lampSpec.WriteStr("Address", lamp.Address.ToString());
                                    }
                                    // The first child of each lamp, if it has one, is removed.
                                    if (lamp != null && (lamp.Childs as IBUnknownList).Count > 0)
                                        lamp.RemoveChild(lamp.Childs[0]);
                                }
                                // Leaving the lamps case here, so the other groups of the same
                                // controller are still visited in later passes of the loop.
                                break;
                            case "Группы светильников":
                                (list1[j] as IBSubDevice).Address = 7;
                                specific = (list1[j] as IBSubDevice).SpecificParams as IBSpecificParams;
                                specific.WriteStr("Name", (list1[j] as IBSubDevice).Name);
                                specific.WriteStr("DevType", "Группа устройств");
                                specific.WriteStr("Address", (list1[j] as IBSubDevice).Address.ToString());
                                // Children of type 13 under the lamp-groups node are written as
                                // sections with ItemType 4 and DevType "Раздел".
                                IBUnknownList sectorList = GetChildDeviceList((list1[j] as IBSubDevice), 13, 1);
                                for (int k = 0; k < sectorList.Count; k++)
                                {
                                    // A child that is not an IBSubDevice is skipped without error.
                                    IBSubDevice sector = sectorList[k] as IBSubDevice;
                                    if (sector != null)
                                    {
                                        IBSpecificParams sectorParams = sector.SpecificParams as IBSpecificParams;
                                        sectorParams.WriteStr("ID", "");
                                        sectorParams.WriteStr("ItemType", "4");
                                        sectorParams.WriteStr("Name", sector.Name);
                                        sectorParams.WriteStr("DevType", "Раздел");
                                        sectorParams.WriteStr("Address", sector.Address.ToString());
                                    }
                                }
                                break;
                            case "Входы":
                                (list1[j] as IBSubDevice).Address = 4;
                                specific = (list1[j] as IBSubDevice).SpecificParams as IBSpecificParams;
                                specific.WriteStr("Name", (list1[j] as IBSubDevice).Name);
                                specific.WriteStr("DevType", "Группа устройств");
                                specific.WriteStr("Address", (list1[j] as IBSubDevice).Address.ToString());
                                // Inputs get ItemType 7 and Monitoring "false" before their kind
                                // is chosen by address.
                                IBUnknownList inList = GetChildDeviceList((list1[j] as IBSubDevice), TBastionDevTypes.tpAlarmInput, 1);
                                for (int k = 0; k < inList.Count; k++)
                                {
                                    IBSubDevice input = inList[k] as IBSubDevice;
                                    if (input != null)
                                    {
                                        IBSpecificParams inputSpec = input.SpecificParams as IBSpecificParams;
                                        inputSpec.WriteStr("ID", "");
                                        inputSpec.WriteStr("ItemType", "7");
                                        inputSpec.WriteStr("Monitoring", "false");
                                        inputSpec.WriteStr("Name", input.Name);
                                        // The address picks the input kind: an input at address 11
                                        // becomes device type 12 named "Тампер", one at 12 becomes
                                        // device type 12 named "Датчик освещенности", and any
                                        // other address, such as 3, keeps its type and name and is
                                        // marked "Охранный шлейф".
                                        switch (input.Address)
                                        {
                                            case 11:
                                                input.DevType = 12;
                                                inputSpec.WriteStr("DevType", "Тревожный вход");
                                                input.Name = "Тампер";
                                                break;
                                            case 12:
                                                input.DevType = 12;
                                                inputSpec.WriteStr("DevType", "Тревожный вход");
                                                input.Name = "Датчик освещенности";
                                                break;
                                            default:
                                                inputSpec.WriteStr("DevType", "Охранный шлейф");
                                                break;
                                        }
                                        // The Address parameter is written after the switch, which
                                        // does not change the address, so it always matches
                                        // input.Address.
                                        inputSpec.WriteStr("Address", input.Address.ToString());
                                    }
                                }
                                break;
                            case "Выходы":
                                (list1[j] as IBSubDevice).Address = 5;
                                specific = (list1[j] as IBSubDevice).SpecificParams as IBSpecificParams;
                                specific.WriteStr("Name", (list1[j] as IBSubDevice).Name);
                                specific.WriteStr("DevType", "Группа устройств");
                                specific.WriteStr("Address", (list1[j] as IBSubDevice).Address.ToString());
                                // Outputs get ItemType 8 and DevType "Выход", keeping their own
                                // Name and Address.
                                IBUnknownList outList = GetChildDeviceList((list1[j] as IBSubDevice), TBastionDevTypes.tpOut, 1);
                                for (int k = 0; k < outList.Count; k++)
                                {
                                    IBSubDevice output = outList[k] as IBSubDevice;
                                    if (output != null)
                                    {
                                        IBSpecificParams outputSpec = output.SpecificParams as IBSpecificParams;
                                        outputSpec.WriteStr("ID", "");
                                        outputSpec.WriteStr("ItemType", "8");
                                        outputSpec.WriteStr("Name", output.Name);
                                        outputSpec.WriteStr("DevType", "Выход");
                                        outputSpec.WriteStr("Address", output.Address.ToString());
                                    }
                                }
                                break;
                        }
                    }
                }
                controllersGroup.ParentDevice = slot;
                // After this the caller's list holds only the server at index 0.
                aDrv.RemoveAt(1);
                // The tree is saved through the server's DriverDevice, then all configuration for
                // this driver's ID is reloaded.
                if (Core != null) Core.DeviceManager.SaveSubDevice(aDrv[0].DriverDevice);
                Core.DeviceManager.ReloadAllConfigByDriverID(Core.DeviceManager.GetDriverDevice(this.Port).DRIVERID, false);
                return true;
            }
            catch (Exception)
            {
                // The exception is not included in this log entry, unlike the one in
                // ConvertDBToNewFormat.
                Logs.ErrorEvent($"DrvSDN={Port} Ошибка при конвертировании конфигурации");
                return false;
            }
        }
    }
}
