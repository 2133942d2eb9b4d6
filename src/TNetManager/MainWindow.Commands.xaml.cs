/*
 * Turns the view models' device, group and EQ messages into device commands over the configured
 * link. Handlers update the models first and then send. Over TCP, each setting is an OUTPUT1 or
 * SYSTEM frame on a short connection, while over serial it is a CALL frame through
 * WiredArrayCommunication. Solo is carried out as mute of the other devices: bOldMute saves the
 * mutes from before the solo, and _soloActive records that this save has been made. Mute changes
 * for several devices are gathered into one batch and sent after the models change, and the header
 * buttons are then recomputed from device state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using MELVILIX.BLCommand;
using MELVILIX.BLService;
using MELVILIX.BLSignal;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace TNetManager
{
    /// <summary>
    /// The device, group and EQ commands from the views, sent over the current link.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The TCP band parameters by the key GetEqTransMapKey gives: the band-1 command (band n
        /// adds n) and the encoder of the value.
        /// </summary>
        public static readonly Dictionary<string, (OutputCmdType startCmd, Func<InputBandModel, byte[]> data)> TCPEqTransMap = new()
        {
            ["State"] = (OutputCmdType.EqBand1State, b => new[] { b.bBypass ? (byte)0x00 : (byte)0xFF }),
            ["FilterType"] = (OutputCmdType.EqBand1FilterType, b => TCPDeviceCmdTypeData.CreateEqBandFilterTypeData(b.nBandType)),
            ["Frequency"] = (OutputCmdType.EqBand1Frequency, b => TCPDeviceCmdTypeData.CreateEQBandFrequencyData((int)b.dFreq)),
            ["Q"] = (OutputCmdType.EqBand1Q, b => TCPDeviceCmdTypeData.CreateEQBandQData(b.dQ)),
            ["Slope"] = (OutputCmdType.EqBand1Slope, b => TCPDeviceCmdTypeData.CreateEQBandSlopeData(b.nSlpoe)),
            ["Gain"] = (OutputCmdType.EqBand1Boost, b => TCPDeviceCmdTypeData.CreateEQBandBoostData(b.dGain)),
        };

        /// <summary>
        /// The filter data last converted for a whole-EQ send.
        /// </summary>
        private readonly List<byte> _filtersBuffer = new List<byte>();

        /// <summary>
        /// True while some device is soloed; the others were muted when it began.
        /// </summary>
        private bool _soloActive;

        #region 消息中转站
        /// <summary>
        /// The messenger holds this window weakly. The async lambdas are not awaited by the
        /// messenger, so an exception in a handler is not seen by the sender. EQ messages go
        /// straight to MainEventNotify.
        /// </summary>
        private void RegisterMessages()
        {
            WeakReferenceMessenger.Default.Register<CommandDeviceMessage>(this, async (r, m) => await OnDeviceCommand(m));
            WeakReferenceMessenger.Default.Register<CommandGroupMessage>(this, async (r, m) => await OnGroupCommand(m));
            WeakReferenceMessenger.Default.Register<CommandEQMessage>(this, (r, m) => MainEventNotify(m));
        }

        /// <summary>
        /// The device name must parse as a DeviceType member (case-sensitive, and numeric text also
        /// parses). Any other name gives UNKNOWN.
        /// </summary>
        private static DeviceType TypeOf(DeviceModel device)
            => Enum.TryParse<DeviceType>(device.szDeviceName, out var type) ? type : DeviceType.UNKNOWN;

        /// <summary>
        /// The one-byte switch value of the TCP commands: 0xFF for on, 0x00 for off.
        /// </summary>
        private static byte OnOff(bool on) => on ? (byte)0xFF : (byte)0x00;

        /// <summary>
        /// One setting to an online device without an ID conflict: OUTPUT1 over the short TCP
        /// connection, or the serial command. A value the encoders refuse is not sent.
        /// </summary>
        private async Task SendDeviceSetting(DeviceModel device, OutputCmdType tcpCmd, Func<byte[]> tcpData, DeviceCmdType serialCmd, Func<byte[]> serialData)
        {
            // Devices that are offline, have no ID or have an ID conflict are skipped without
            // error. The model change already made by the caller stays.
            if (!device.bOnline || device.nDeviceID == null || !CheckIDConflictDevice(device.bIDConflict)) return;
            try
            {
                // The data lambdas run only for the chosen link and inside the try, so an
                // ArgumentException from an encoder for an out-of-range value drops just this
                // send.
                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    await CCommonInfo.TcpShortManager.SendDeviceCommand(device, PacketType.OUTPUT1, (byte)tcpCmd, tcpData());
                else
                    await SendDeviceCommand(device.nDeviceID, TypeOf(device), serialCmd, serialData());
            }
            catch (ArgumentException)
            {
            }
        }

        private async Task OnDeviceCommand(CommandDeviceMessage message)
        {
            // Handled before the lookup because Value here is the new ID, not a virtual ID. The
            // target is the device whose settings are shown.
            if (message.Command == DeviceCommand.DEVICECHANGEID)
            {
                // The new ID is for the device whose settings are shown.
                var selected = CCommonInfo.DeviceSelected;
                // Convert.ToInt32 takes an int or numeric text. Any other value throws inside this
                // handler.
                if (selected?.nDeviceID != null && CheckIDConflictDevice(selected.bIDConflict))
                    SendChangeDeviceID(new SetDeviceSystem { nOldDeviceID = selected.nDeviceID.Value, nNewDeviceID = Convert.ToInt32(message.Value) });
                return;
            }
            // The test switch carries a TestSwitchParameter, so it is matched by type before Value
            // is converted as a virtual ID. It sends 0xFF/0x00 over TCP and a volume of 1/0 over
            // serial.
            if (message.Value is TestSwitchParameter test)
            {
                var testDevice = CCommonInfo.lstDevices.FirstOrDefault(d => d.nVirtualID == test.nVirtualID);
                if (testDevice != null)
                    await SendDeviceSetting(testDevice, OutputCmdType.TestGenerator, () => new[] { OnOff(test.bTest) },
                        DeviceCmdType.TEST, () => DeviceCmdTypeData.CreateTestVolumeData(test.bTest ? 1 : 0));
                return;
            }

            // For every other command Value is the virtual ID. An ID that matches no device is
            // ignored.
            var device = CCommonInfo.lstDevices.FirstOrDefault(d => d.nVirtualID == Convert.ToInt32(message.Value));
            if (device == null) return;
            switch (message.Command)
            {
                case DeviceCommand.DEVICEMUTEON:
                case DeviceCommand.DEVICEMUTEOFF:
                    bool mute = message.Command == DeviceCommand.DEVICEMUTEON;
                    // The mute count is taken before the model changes.
                    int oldMuteCount = CCommonInfo.lstDevices.Count(d => d.bMute);
                    device.bMute = mute;
                    var commands = new List<DeviceCommandInfo>();
                    SendMuteCommand(this, device, TypeOf(device), mute, commands);
                    // Only the TCP path adds to the list. Over serial, SendMuteCommand has already
                    // sent the frame, and the list stays empty.
                    if (commands.Count > 0) await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(commands);
                    UpdateGlobalMuteStatus(oldMuteCount, 1, mute ? 0 : 1, CCommonInfo.lstDevices.Count(d => d.bSolo));
                    break;
                case DeviceCommand.DEVICESOLOON:
                case DeviceCommand.DEVICESOLOOFF:
                    // Only the flag changes here. ApplySoloAsync then recomputes the mute of every
                    // device from all solo flags.
                    device.bSolo = message.Command == DeviceCommand.DEVICESOLOON;
                    await ApplySoloAsync();
                    break;
                case DeviceCommand.DEVICEPOLARITYON:
                case DeviceCommand.DEVICEPOLARITYOFF:
                    device.bPolarity = message.Command == DeviceCommand.DEVICEPOLARITYON;
                    await SendPolarityAsync(device);
                    break;
                case DeviceCommand.DEVICEAACON:
                case DeviceCommand.DEVICEAACOFF:
                    device.bAAC = message.Command == DeviceCommand.DEVICEAACON;
                    await SendAACAsync(device);
                    break;
                case DeviceCommand.DEVICEMODEON:
                case DeviceCommand.DEVICEMODEOFF:
                    device.bMode = message.Command == DeviceCommand.DEVICEMODEON;
                    await SendModeAsync(device);
                    break;
                case DeviceCommand.DEVICESETGAIN:
                    await SendGainAsync(device);
                    break;
                // The HP and LP commands send only their own filter value, encoded differently for
                // TCP and serial.
                case DeviceCommand.DEVICEHP:
                    await SendDeviceSetting(device, OutputCmdType.HpfFrequency, () => TCPDeviceCmdTypeData.CreateHpfData(device.nHPF),
                        DeviceCmdType.HPF, () => DeviceCmdTypeData.CreateHpfData(device.nHPF));
                    break;
                case DeviceCommand.DEVICELP:
                    await SendDeviceSetting(device, OutputCmdType.LpfFrequency, () => TCPDeviceCmdTypeData.CreateLpfData(device.nLPF),
                        DeviceCmdType.LPF, () => DeviceCmdTypeData.CreateLpfData(device.nLPF));
                    break;
                case DeviceCommand.DEVICEFLASH:
                    // Find uses the SYSTEM packet rather than OUTPUT1, so it repeats the online,
                    // ID and conflict checks of SendDeviceSetting without its ArgumentException
                    // catch.
                    if (device.bOnline && device.nDeviceID != null && CheckIDConflictDevice(device.bIDConflict))
                    {
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                            await CCommonInfo.TcpShortManager.SendDeviceCommand(device, PacketType.SYSTEM, (byte)SystemCmdType.FindDevice, TCPDeviceCmdTypeData.CreateFindData());
                        else
                            await SendDeviceCommand(device.nDeviceID, TypeOf(device), DeviceCmdType.FIND, DeviceCmdTypeData.CreateFindData());
                    }
                    break;
            }
        }

        private async Task SendGainAsync(DeviceModel device)
        {
            // The slider value is twice the gain above 0 dB and equal to it otherwise: +6 gives
            // 12, while -20 gives -20.
            device.nGainSlider = device.nGain > 0 ? device.nGain * 2 : device.nGain;
            await SendDeviceSetting(device, OutputCmdType.Gain, () => UtilBaseInfo.ConvertTCPGainToCmdData(device.nGain),
                DeviceCmdType.GAIN, () => UtilBaseInfo.ConvertGainToCmdData(device.nGain));
        }

        private Task SendPolarityAsync(DeviceModel device)
            => SendDeviceSetting(device, OutputCmdType.Polarity, () => new[] { OnOff(device.bPolarity) },
                DeviceCmdType.POLARITY, () => DeviceCmdTypeData.CreatePolarityData(device.bPolarity));

        /// <summary>
        /// Sends the switch, then the type, each awaited in turn. Over TCP the type goes as one raw
        /// byte.
        /// </summary>
        private async Task SendAACAsync(DeviceModel device)
        {
            await SendDeviceSetting(device, OutputCmdType.AacSwitch, () => new[] { OnOff(device.bAAC) },
                DeviceCmdType.AACSWITCH, () => DeviceCmdTypeData.CreateAACSwitchData(device.bAAC));
            await SendDeviceSetting(device, OutputCmdType.AacType, () => new[] { (byte)device.nAAC },
                DeviceCmdType.AAC, () => DeviceCmdTypeData.CreateAacData(device.nAAC));
        }

        /// <summary>
        /// Sends the switch, then the mode. Over serial, nMode is cast to BassMode, so 0 to 2 map
        /// to its first three values.
        /// </summary>
        private async Task SendModeAsync(DeviceModel device)
        {
            await SendDeviceSetting(device, OutputCmdType.ModeSwitch, () => new[] { OnOff(device.bMode) },
                DeviceCmdType.MODESWITCH, () => DeviceCmdTypeData.CreateModeSwitchData(device.bMode));
            await SendDeviceSetting(device, OutputCmdType.Mode, () => new[] { (byte)device.nMode },
                DeviceCmdType.MODE, () => DeviceCmdTypeData.CreateBassModeData((DeviceCmdTypeData.BassMode)device.nMode));
        }

        private async Task OnGroupCommand(CommandGroupMessage message)
        {
            // The group ID may arrive as an int or as numeric text, and both convert here.
            int groupId = Convert.ToInt32(message.Value);
            var group = CCommonInfo.lstGroup.Find(g => g.nGroupID == groupId);
            if (group == null) return;
            // A group with no members changes only its own flags and sends nothing.
            var members = CCommonInfo.lstDevices.Where(d => d.nGroupID == groupId).ToList();
            var commands = new List<DeviceCommandInfo>();
            switch (message.Command)
            {
                case GroupCommand.GROUP_MUTE:
                    HandleGroupMute(members, group, commands);
                    break;
                case GroupCommand.GROUP_NORMAL:
                    int oldMuteCount = CCommonInfo.lstDevices.Count(d => d.bMute);
                    // Only members that are muted get an unmute command.
                    foreach (var device in members.Where(d => d.bMute))
                    {
                        device.bMute = false;
                        SendMuteCommand(this, device, TypeOf(device), false, commands);
                    }
                    // The group flag is cleared even when no member was muted.
                    group.bGroupMute = false;
                    UpdateGlobalMuteStatus(oldMuteCount, members.Count, 0, CCommonInfo.lstDevices.Count(d => d.bSolo));
                    break;
                case GroupCommand.GROUP_SOLO:
                case GroupCommand.GROUP_NORMAL_SOLO:
                    bool solo = message.Command == GroupCommand.GROUP_SOLO;
                    // Every member's solo flag is set first, then the group's own flag, and then
                    // one recompute covers all of them.
                    members.ForEach(d => d.bSolo = solo);
                    group.bGroupSolo = solo;
                    await ApplySoloAsync();
                    break;
                case GroupCommand.GROUP_GAIN:
                    // Each member's gain is overwritten with the group gain and sent one after
                    // another, each waiting for its own connection.
                    foreach (var device in members)
                    {
                        device.nGain = group.nGain;
                        await SendGainAsync(device);
                    }
                    break;
                case GroupCommand.GROUP_INVERT_PHASE:
                case GroupCommand.GROUP_NORMAL_PHASE:
                    foreach (var device in members)
                    {
                        device.bPolarity = message.Command == GroupCommand.GROUP_INVERT_PHASE;
                        await SendPolarityAsync(device);
                    }
                    break;
                case GroupCommand.GROUP_AAC_ON:
                case GroupCommand.GROUP_AAC_OFF:
                    group.bAAC = message.Command == GroupCommand.GROUP_AAC_ON;
                    foreach (var device in members)
                    {
                        (device.bAAC, device.nAAC) = (group.bAAC, group.nAAC);
                        await SendAACAsync(device);
                    }
                    break;
                case GroupCommand.GROUP_HPF_AP:
                case GroupCommand.GROUP_HPF_SCHOOL:
                    // GROUP_HPF_AP turns the mode on and GROUP_HPF_SCHOOL turns it off, for the
                    // group and for every member.
                    group.bMode = message.Command == GroupCommand.GROUP_HPF_AP;
                    foreach (var device in members)
                    {
                        device.bMode = group.bMode;
                        // Members whose model type is "SA" take the group's nSAMode, and all
                        // others take nMode.
                        device.nMode = CCommonInfo.GetDeviceModelTypeByName(device.szDeviceName) == "SA" ? group.nSAMode : group.nMode;
                        await SendModeAsync(device);
                    }
                    break;
            }
            // Only the mute cases fill this batch. Solo sends its own batch inside ApplySoloAsync.
            if (commands.Count > 0) await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(commands);
        }
        #endregion

        #region 静音与独奏
        /// <summary>
        /// Mute for one online device without an ID conflict: over TCP it joins the batch
        /// (0x00 = muted), over the serial link it goes out at once.
        /// </summary>
        private static void SendMuteCommand(MainWindow owner, DeviceModel device, DeviceType deviceType, bool bMute, List<DeviceCommandInfo> tcpDeviceCommands)
        {
            // The same checks as SendDeviceSetting. A skipped device keeps the mute state that the
            // caller set.
            if (!device.bOnline || device.nDeviceID == null || !owner.CheckIDConflictDevice(device.bIDConflict)) return;
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // Over TCP the command only joins the caller's list, and the caller sends the
                // whole batch once.
                tcpDeviceCommands.Add(new DeviceCommandInfo
                {
                    DeviceId = (ushort)device.nDeviceID.Value,
                    PacketType = PacketType.OUTPUT1,
                    CmdType = (byte)OutputCmdType.Mute,
                    CmdData = new[] { bMute ? (byte)MuteStatus.Mute : (byte)MuteStatus.UnMute },
                    IPDestination = device.szIpAddress,
                });
            }
            else
            {
                // The serial send is not awaited, so the loop in the caller does not wait for each
                // frame.
                _ = owner.SendDeviceCommand(device.nDeviceID, deviceType, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(bMute));
            }
        }

        /// <summary>
        /// Solo has no command of its own: while any device is soloed the others are muted, and
        /// when the last solo ends every device gets back the mute it had before.
        /// </summary>
        private async Task ApplySoloAsync()
        {
            // Example with devices A, B and C, where B is muted and A is soloed: the saved mutes
            // are A off, B on, C off. Then C is muted because it is not soloed, and B stays muted.
            // When A's solo ends, C goes back to its saved off state and B stays muted.
            bool anySolo = CCommonInfo.lstDevices.Any(d => d.bSolo);
            // Mutes are saved only when the first solo begins. A second solo therefore does not
            // overwrite them with mutes the first solo caused.
            if (anySolo && !_soloActive)
            {
                foreach (var device in CCommonInfo.lstDevices) device.bOldMute = device.bMute;
            }
            var commands = new List<DeviceCommandInfo>();
            foreach (var device in CCommonInfo.lstDevices)
            {
                bool mute = anySolo ? !device.bSolo : device.bOldMute;
                // A device whose mute already has the target value gets no command.
                if (device.bMute == mute) continue;
                device.bMute = mute;
                SendMuteCommand(this, device, TypeOf(device), mute, commands);
            }
            _soloActive = anySolo;
            // Group solo flags are cleared only once no device is soloed.
            if (!anySolo)
            {
                foreach (var group in CCommonInfo.lstGroup) group.bGroupSolo = false;
            }
            if (commands.Count > 0) await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(commands);
            UpdateGlobalMuteStatus(0, 0, 0, 0);
        }

        /// <summary>
        /// The header buttons follow the devices: all muted, and whether some solo can be cleared.
        /// </summary>
        private void UpdateGlobalMuteStatus(int oldMuteCount, int mutedDevices, int unmutedDevices, int oldSoloCount)
        {
            // The count guard is needed because All is true on an empty list, which would show
            // "all muted" with no devices.
            mainModel.bAllMute = CCommonInfo.lstDevices.Count > 0 && CCommonInfo.lstDevices.All(d => d.bMute);
            mainModel.bAllCleanSolo = CCommonInfo.lstDevices.Any(d => d.bSolo);
        }

        private async void btnAllMute_Click(object sender, RoutedEventArgs e)
        {
            // The header button flips the overall state: it mutes every device unless all are
            // muted, in which case it unmutes them all. Only devices whose state differs get a
            // command.
            bool mute = !mainModel.bAllMute;
            var commands = new List<DeviceCommandInfo>();
            foreach (var device in CCommonInfo.lstDevices.Where(d => d.bMute != mute))
            {
                device.bMute = mute;
                SendMuteCommand(this, device, TypeOf(device), mute, commands);
            }
            foreach (var group in CCommonInfo.lstGroup) group.bGroupMute = mute;
            if (commands.Count > 0) await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(commands);
            UpdateGlobalMuteStatus(0, 0, 0, 0);
        }

        private async void btnAllCleanSolo_Click(object sender, RoutedEventArgs e)
        {
            // After every solo is cleared, ApplySoloAsync restores the mutes saved when the solo
            // began.
            foreach (var device in CCommonInfo.lstDevices) device.bSolo = false;
            await ApplySoloAsync();
        }

        /// <summary>
        /// True means the device may be sent to, which holds only when it has no ID conflict.
        /// </summary>
        private bool CheckIDConflictDevice(bool bIDConflict)
        {
            return !bIDConflict;
        }
        #endregion

        #region 串口发送
        /// <summary>
        /// A 40-byte serial frame to one device; with bWaitResponse the call returns once it has
        /// answered (or timed out).
        /// </summary>
        private async Task SendDeviceCommand(long? id, DeviceType deviceType, DeviceCmdType cmdType, byte[] data, bool bWaitResponse = false)
        {
            // With no ID or a disconnected serial link, nothing is sent and no error is raised.
            if (id == null || !CCommonInfo.WiredArrayCommunication.IsConnected) return;
            // The serial frame carries the device ID as a single byte.
            var frame = MELVILIX.BLService.DYDataPacketBuilder.CreateDeviceControlPacket((byte)id.Value, MELVILIX.BLService.PacketType.CALL, deviceType, cmdType, data);
            // With bWaitResponse the call waits for the device's answer. Otherwise it returns
            // without waiting.
            if (bWaitResponse)
                await CCommonInfo.WiredArrayCommunication.SendMessageAndWaitForResponseAsync(frame, isControlCommand: true);
            else
                CCommonInfo.WiredArrayCommunication.SendMessage(frame, true);
        }

        /// <summary>
        /// One EQ band (0-based) over the serial link, as EQ1..EQ8.
        /// </summary>
        private Task SendEQBandCommand(uint id, DeviceType deviceType, int nBandIndex, InputBandModel band)
        {
            // The bypass flag becomes the record's "on" flag, and the frequency is truncated, so
            // 1000.7 Hz goes out as 1000.
            var data = DeviceCmdTypeData.CreateEqTransData(!band.bBypass, band.nBandType, (int)band.dFreq, band.dQ, band.nSlpoe, band.dGain);
            // The band commands follow one another from EQ1, so band index 0 maps to EQ1 and index
            // 3 to EQ4.
            return SendDeviceCommand(id, deviceType, (DeviceCmdType)((byte)DeviceCmdType.EQ1 + nBandIndex), data);
        }
        #endregion

        #region EQ 数据
        /// <summary>
        /// EQ on/off and the six values of every band.
        /// </summary>
        private void CopyEQDataTo(EQMainModel source, EQMainModel target)
        {
            target.bEQ = source.bEQ;
            // Only the bands present in both models are copied. The target's extra bands keep
            // their values.
            for (int i = 0; i < Math.Min(source.lstInputBand.Count, target.lstInputBand.Count); i++)
            {
                var from = source.lstInputBand[i];
                var to = target.lstInputBand[i];
                (to.bBypass, to.nBandType, to.dFreq, to.dQ, to.nSlpoe, to.dGain) = (from.bBypass, from.nBandType, from.dFreq, from.dQ, from.nSlpoe, from.dGain);
            }
            // The biquads are recomputed once all bands are set, so the target's curve matches the
            // copied values.
            target.UpdateBiquad();
        }

        /// <summary>
        /// A snapshot: later edits of the source do not change it.
        /// </summary>
        private EQMainModel CreateEQDataCopy(EQMainModel source)
        {
            // Only the EQ values are copied. The copy refers to the same DeviceModel as the
            // source.
            var copy = new EQMainModel { DeviceModel = source.DeviceModel };
            CopyEQDataTo(source, copy);
            return copy;
        }

        /// <summary>
        /// The TCP filter block: per band state, type, frequency, Q, slope and gain, encoded as
        /// the band commands encode them.
        /// </summary>
        private Task ConvertFiltersToTcpData(ObservableCollection<InputBandModel> bands)
        {
            // The lock serialises the two converters that share the buffer. Clearing it first
            // leaves only the latest conversion.
            lock (_filtersBuffer)
            {
                _filtersBuffer.Clear();
                foreach (var band in bands)
                {
                    // The fixed key order gives state, type, frequency, Q, slope and gain for each
                    // band, in collection order. A key missing from TCPEqTransMap would throw
                    // KeyNotFoundException.
                    foreach (var key in new[] { "State", "FilterType", "Frequency", "Q", "Slope", "Gain" })
                        _filtersBuffer.AddRange(TCPEqTransMap[key].data(band));
                }
            }
            // The work is synchronous, and the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The serial filter block: the 9-byte EQ record of every band.
        /// </summary>
        private Task ConvertFiltersToHidData(ObservableCollection<InputBandModel> bands)
        {
            lock (_filtersBuffer)
            {
                _filtersBuffer.Clear();
                // Each band adds its record in collection order, so eight bands give 72 bytes.
                foreach (var band in bands)
                    _filtersBuffer.AddRange(DeviceCmdTypeData.CreateEqTransData(!band.bBypass, band.nBandType, (int)band.dFreq, band.dQ, band.nSlpoe, band.dGain));
            }
            return Task.CompletedTask;
        }
        #endregion
    }
}
