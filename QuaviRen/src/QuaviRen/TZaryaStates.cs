/*
 * Turns polled controller states and event documents of an integration server into message codes
 * and device states for the host, reported through IZaryaEvents. Devices are matched by ID and
 * item type in the list given to the constructor, and this class updates their CurrentState
 * values. ProcessStatus reports only states that differ from CurrentState, while each mapped event
 * is always reported and also sets CurrentState, so a following poll with the same state stays
 * silent. The static Map, MapFaults and MapNotify return a pair of message code and device state,
 * or null when there is nothing to report.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaviRen
{
    /// <summary>
    /// Передача опрошенных состояний и событий сервера «Заря» в Бастион: устройство ищется по ID и
    /// ItemType, состояние группы Заря переводится в код сообщения Бастиона и состояние устройства.
    /// </summary>
    internal class TZaryaStates
    {
        /// <summary>
        /// The list is held by reference and shared with the caller; this class changes only the
        /// CurrentState of its items.
        /// </summary>
        private readonly List<ZaryaDevice> FDevices;
        private readonly IZaryaEvents FEvents;

        public TZaryaStates(List<ZaryaDevice> ADevices, IZaryaEvents AEvents)
        {
            FDevices = ADevices;
            FEvents = AEvents;
        }

        /// <summary>
        /// Код сообщения и состояние устройства для значения группы состояний; null - не передаётся.
        /// </summary>
        public static Tuple<int, int> Map(ZaryaStateGroups AGroup, int AValue, int AAddress)
        {
            // A group with no case falls through to null, which both SetState and Event ignore.
            switch (AGroup)
            {
                case ZaryaStateGroups.KlsConnection:
                    // Every value other than Connected counts as a disconnect with a trouble
                    // state.
                    return AValue == (int)KlsState.Connected ? Pair(BastionKLSZaryaStates.Connected, TBastionDevStates.pstNormal)
                        : Pair(BastionKLSZaryaStates.Disconnected, TBastionDevStates.pstTrouble);
                case ZaryaStateGroups.KlsInputTrain:
                    // Адрес 12 - датчик освещённости контроллера
                    if (AAddress == 12)
                        return AValue == (int)InputTrainState.Alarm ? Pair(BastionInputStates.LightSensorActive, TBastionDevStates.pstActive)
                            : Pair(BastionInputStates.LightSensorNormal, TBastionDevStates.pstNormal);
                    // Values without a case, including unknown ones, map to a normal input.
                    switch ((InputTrainState)AValue)
                    {
                        case InputTrainState.Alarm: return Pair(BastionInputStates.Alarm, TBastionDevStates.pstAlarm);
                        case InputTrainState.Fail: return Pair(BastionInputStates.Fail, TBastionDevStates.pstTrouble);
                        case InputTrainState.ShortCircuit: return Pair(BastionInputStates.ShortCircuit, TBastionDevStates.pstTrouble);
                        default: return Pair(BastionInputStates.Normal, TBastionDevStates.pstNormal);
                    }
                case ZaryaStateGroups.KlsOutput:
                    return AValue == (int)KlsOutputMonitoring.IsActive ? Pair(BastionKLSZaryaStates.OutActive, TBastionDevStates.pstOn)
                        : Pair(BastionKLSZaryaStates.OutNormal, TBastionDevStates.pstOff);
                case ZaryaStateGroups.LanterConnection:
                    // Any value other than Connected or NoLanter counts as a lost connection.
                    switch ((LantersStates)AValue)
                    {
                        case LantersStates.Connected: return Pair(BastionLanternStates.Connected, TBastionDevStates.pstNormal);
                        case LantersStates.NoLanter: return Pair(BastionLanternStates.NoLantern, TBastionDevStates.pstNot);
                        default: return Pair(BastionLanternStates.Disconnected, TBastionDevStates.pstTrouble);
                    }
                case ZaryaStateGroups.LanterModes:
                    switch ((LanterMode)AValue)
                    {
                        case LanterMode.DutyMode: return Pair(BastionLanternStates.LanternOn, TBastionDevStates.pstOn);
                        case LanterMode.AlarmMode: return Pair(BastionLanternStates.LanternActive, TBastionDevStates.pstAlarm);
                        default: return Pair(BastionLanternStates.LanternOff, TBastionDevStates.pstOff);
                    }
                case ZaryaStateGroups.LanterInputTrain:
                    return AValue == (int)LanterInputState.IsActive ? Pair(BastionLanternStates.LanternSensOn, TBastionDevStates.pstActive)
                        : Pair(BastionLanternStates.LanternSensOff, TBastionDevStates.pstNormal);
            }
            return null;
        }

        /// <summary>
        /// Неисправности: у контроллера CUErrors (любая - аппаратная ошибка), у светильника флаги LantersErrors.
        /// </summary>
        public static Tuple<int, int> MapFaults(int AItemType, int AFaults)
        {
            // No faults gives a connected, normal pair whose message code depends on whether the
            // item is a lantern.
            if (AFaults == 0)
                return AItemType == (int)ZaryaDevTypes.Lanter ? Pair(BastionLanternStates.Connected, TBastionDevStates.pstNormal)
                    : Pair(BastionKLSZaryaStates.Connected, TBastionDevStates.pstNormal);
            if (AItemType != (int)ZaryaDevTypes.Lanter) return Pair(BastionKLSZaryaStates.KlsHardwareError, TBastionDevStates.pstTrouble);
            LantersErrors LErrors = (LantersErrors)AFaults;
            // Flags are checked in the order hardware, software, temperature sensor. For example,
            // faults with both SoftwareError and TempSensorFailure set give SoftwareError, and
            // nonzero faults with none of the three give OverHeat.
            if (LErrors.HasFlag(LantersErrors.HardwareError)) return Pair(BastionLanternStates.HardwareError, TBastionDevStates.pstTrouble);
            if (LErrors.HasFlag(LantersErrors.SoftwareError)) return Pair(BastionLanternStates.SoftwareError, TBastionDevStates.pstTrouble);
            if (LErrors.HasFlag(LantersErrors.TempSensorFailure)) return Pair(BastionLanternStates.TemperatureSensorError, TBastionDevStates.pstTrouble);
            return Pair(BastionLanternStates.OverHeat, TBastionDevStates.pstTrouble);
        }

        /// <summary>
        /// Convert.ToInt32 turns an enum of any underlying type into its numeric value.
        /// </summary>
        private static Tuple<int, int> Pair(Enum AMessage, int AState) => new Tuple<int, int>(Convert.ToInt32(AMessage), AState);

        /// <summary>
        /// Returns the first device whose ID and item type both match, or null.
        /// </summary>
        private ZaryaDevice Find(int AID, int AItemType) => FDevices.FirstOrDefault(d => d.ID == AID && d.Item_type == AItemType);

        /// <summary>
        /// Состояния контроллеров (ответы ?address=N подряд): устройству передаётся только изменившееся.
        /// </summary>
        public void ProcessStatus(string AStatus)
        {
            // SupportMultipleContent lets one reader walk JSON objects written one after another;
            // each Read moves to the next object, and Deserialize consumes it.
            JsonTextReader LReader = new JsonTextReader(new StringReader(AStatus)) { SupportMultipleContent = true };
            JsonSerializer LSerializer = new JsonSerializer();
            while (LReader.Read())
            {
                Controller LController = LSerializer.Deserialize<Controller>(LReader);
                // A controller that is not connected reports its connection state; a connected one
                // reports its faults, which give connected and normal when zero.
                SetState(LController.id, LController.item_type, LController.net_status != (int)KlsState.Connected
                    ? Map(ZaryaStateGroups.KlsConnection, LController.net_status, LController.addr) : MapFaults(LController.item_type, LController.faults));
                foreach (Input LInput in LController.inputs ?? new List<Input>())
                    SetState(LInput.id, LInput.item_type, Map(ZaryaStateGroups.KlsInputTrain, LInput.line_status, LInput.addr));
                foreach (Output LOutput in LController.outputs ?? new List<Output>())
                    SetState(LOutput.id, LOutput.item_type, Map(ZaryaStateGroups.KlsOutput, LOutput.relay_status, LOutput.addr));
                foreach (Lantern LLantern in LController.lanterns ?? new List<Lantern>())
                    SetState(LLantern.id, LLantern.item_type, LLantern.net_status != (int)LantersStates.Connected ? Map(ZaryaStateGroups.LanterConnection, LLantern.net_status, LLantern.addr)
                        : LLantern.faults != 0 ? MapFaults(LLantern.item_type, LLantern.faults) : Map(ZaryaStateGroups.LanterModes, LLantern.light_status, LLantern.addr));
            }
        }

        private void SetState(int AID, int AItemType, Tuple<int, int> AMapped)
        {
            ZaryaDevice LDevice = Find(AID, AItemType);
            // Only the device state is compared, so a new message with the same state is dropped.
            // For example, an input going from Fail to ShortCircuit stays pstTrouble and reports
            // nothing.
            if (LDevice == null || AMapped == null || LDevice.CurrentState == AMapped.Item2) return;
            LDevice.CurrentState = AMapped.Item2;
            FEvents.OnState(LDevice.Sdn, AMapped.Item2);
        }

        /// <summary>
        /// События с прошлого опроса: документы SystemChanges, DeviceFaults, SystemNotify.
        /// </summary>
        public void ProcessEvents(string AEvents)
        {
            // The text must be a JSON array of objects; documents with any other doc_type are
            // skipped.
            foreach (JObject LDocument in JArray.Parse(AEvents))
            {
                switch ((string)LDocument["doc_type"])
                {
                    case "SystemChanges":
                        SystemChanges LChanges = LDocument.ToObject<SystemChanges>();
                        foreach (Change LChange in LChanges.changes)
                        {
                            ZaryaDevice LDevice = Find(LChange.id, LChange.item_type);
                            // The device's own Address is passed, not one from the event, so the
                            // light sensor at address 12 is told apart. A change group that Map
                            // does not handle gives null and no event.
                            if (LDevice != null) Event(LDevice, Map((ZaryaStateGroups)LChange.changed, LChange.data, LDevice.Address), LChanges.timestamp);
                        }
                        break;
                    case "DeviceFaults":
                        DeviceFaults LFaults = LDocument.ToObject<DeviceFaults>();
                        ZaryaDevice LFaulty = Find(LFaults.id, LFaults.item_type);
                        if (LFaulty != null) Event(LFaulty, MapFaults(LFaults.item_type, LFaults.faults), LFaults.timestamp);
                        break;
                    case "SystemNotify":
                        SystemNotify LNotify = LDocument.ToObject<SystemNotify>();
                        ZaryaDevice LNotified = Find(LNotify.id, LNotify.item_type);
                        if (LNotified != null) Event(LNotified, MapNotify(LNotify.notify_code), LNotify.timestamp);
                        break;
                }
            }
        }

        /// <summary>
        /// Уведомления контроллера (CUErrors): вскрытие и закрытие корпуса, аппаратные ошибки.
        /// </summary>
        public static Tuple<int, int> MapNotify(int ACode)
        {
            // Only case opening and case closing have their own pairs; every other code counts as
            // a hardware error.
            switch ((CUErrors)ACode)
            {
                case CUErrors.CaseOpen: return Pair(BastionInputStates.Alarm, TBastionDevStates.pstAlarm);
                case CUErrors.CaseClose: return Pair(BastionInputStates.Normal, TBastionDevStates.pstNormal);
                default: return Pair(BastionKLSZaryaStates.KlsHardwareError, TBastionDevStates.pstTrouble);
            }
        }

        private void Event(ZaryaDevice ADevice, Tuple<int, int> AMapped, DateTime ATime)
        {
            if (AMapped == null) return;
            // Unlike SetState, this reports even when the state is unchanged, and it sends the
            // event with its timestamp before the state.
            ADevice.CurrentState = AMapped.Item2;
            FEvents.OnEvent(ADevice.Sdn, AMapped.Item1, ATime, AMapped.Item2);
            FEvents.OnState(ADevice.Sdn, AMapped.Item2);
        }
    }
}
