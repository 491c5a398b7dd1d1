/*
 * Turns the JSON configuration of an integration server into import XML made of nested Node
 * elements, each with DevType, Address and Name attributes, an optional Params element and child
 * nodes. Each communication line holds a controllers group, and each controller holds input,
 * output and lantern groups. The XML or an error text comes back in a tuple instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace ZaryaConfigExt
{
    /// <summary>
    /// Разбор конфигурации сервера интеграции «Заря» (FullStates) в XML импорта конфигуратора
    /// </summary>
    public static class TConfigParse
    {
        /// <summary>
        /// Возвращает (true, XML импорта) или (false, текст ошибки).
        /// AFromDriverDevice: XML для устройства драйвера (с узлом сервера), иначе для самого сервера.
        /// </summary>
        public static Tuple<bool, string> ParseConfig(string AConfig, bool AFromDriverDevice)
        {
            FullStates LConfig;
            try
            {
                LConfig = JsonConvert.DeserializeObject<FullStates>(AConfig);
                // The null-conditional also covers JSON that deserializes to null, such as the
                // literal null.
                if (LConfig?.lines == null) return new Tuple<bool, string>(false, "Нет линий связи в конфигурации оборудования");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, "Ошибка разбора конфигурации оборудования: " + ex.Message);
            }

            XElement LLines = Node(43, 2, "Линии связи RS-485", null,
                LConfig.lines.Select((l, i) => Node(43, i + 1, $"Линия связи {i + 1}", Params(l.id, l.item_type),
                    Node(43, 3, "Контроллеры", null, (l.controllers ?? new List<Controller>()).Select(Controller)))));
            XElement LServer = new XElement("Params", new XElement("Param", new XAttribute("ID", "GUID"), LConfig.config_guid ?? ""));
            // For the driver device, the lines sit under an extra server node that owns the GUID
            // params; otherwise the params and lines are direct children of Config.
            XElement LRoot = AFromDriverDevice
                ? new XElement("Config", Node(26, 1, "Сервер интеграции", LServer, LLines))
                : new XElement("Config", LServer, LLines);
            return new Tuple<bool, string>(true, LRoot.ToString());
        }

        private static XElement Controller(Controller AController)
        {
            return Node(5, AController.addr, $"Контроллер {AController.addr}", Params(AController.id, AController.item_type),
                Node(43, 4, "Входы", null, (AController.inputs ?? new List<Input>()).Select(i =>
                    i.addr == 11 ? Node(12, 11, "Тампер", Params(i.id, i.item_type))
                    : i.addr == 12 ? Node(12, 12, "Датчик освещенности", Params(i.id, i.item_type))
                    : Node(6, i.addr, $"Вход {i.addr}", Params(i.id, i.item_type)))),
                Node(43, 5, "Выходы", null, (AController.outputs ?? new List<Output>()).Select(o => Node(10, o.addr, $"Выход {o.addr}", Params(o.id, o.item_type)))),
                Node(43, 6, "Светильники", null, (AController.lanterns ?? new List<Lantern>()).Select(l => Node(48, l.addr, $"Светильник {l.addr}", Params(l.id, l.item_type)))));
        }

        private static XElement Params(int AID, int AItemType)
        {
            return new XElement("Params",
                new XElement("Param", new XAttribute("ID", "ID"), AID),
                new XElement("Param", new XAttribute("ID", "ItemType"), AItemType));
        }

        private static XElement Node(int ADevType, int AAddress, string AName, XElement AParams, params object[] AChildren)
        {
            // LINQ to XML skips null content, so a null AParams adds nothing, and child sequences
            // passed in AChildren are added element by element.
            return new XElement("Node", new XAttribute("DevType", ADevType), new XAttribute("Address", AAddress), new XAttribute("Name", AName), AParams, AChildren);
        }
    }
}
