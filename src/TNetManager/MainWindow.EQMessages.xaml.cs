/*
 * Handles EQ messages for the main window: copying and pasting a whole EQ setup onto a device or a
 * device group, and band-level or whole-EQ edits made on a group or a single device.
 * MainEventNotify first updates the in-memory EQ models held in mainModel. For online devices it
 * then pushes the change, either as TCP packets through CCommonInfo.TcpShortManager or through
 * SendDeviceCommand and SendEQBandCommand in the other communication mode. Group operations
 * collect their TCP commands into one batch, while single-device edits send each command at once.
 * Other views are told about changes by posting EQUpdate* and SaveEQStateCommand messages through
 * WndMessager. Device status querying is paused for the whole handler and resumed in finally.
 */
using MELVILIX.BLCommand;
using MELVILIX.BLService;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WndMessager = MELVILIX.UIComponent.WndMessager;
using Message = MELVILIX.BLCommand.CommandEQMessage;

namespace TNetManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entry point for every EQ message. Being async void, it cannot be awaited by its caller,
        /// so exceptions from its body are handled by its own catch. The two payload tests below
        /// are separate if statements, not else-if. A convertible Parameter (a virtual ID) selects
        /// the copy/paste handling, and a BindFilter Parameter selects the band and switch
        /// handling.
        /// </summary>
        private async void MainEventNotify(Message message)
        {
            try
            {
                // Paused inside the try and resumed in finally, so every path resumes querying
                // while EQ packets are being sent. This includes the early returns taken for an
                // empty group, a paste with no prior copy, an ID-conflicting device or a missing
                // model.
                PauseDeviceStatusQuery();
                #region 设备广播编组滤波信息及回读
                // Copy and paste clicks carry the clicked device's virtual ID as the parameter.
                // When a group is selected, neither copy nor paste reads that value; both use
                // mainModel.nSelectedGroupID instead.
                if (message.Parameter is IConvertible)
                {
                    //Point选中设备复制信息
                    {
                        // Copy only fills mainModel.CopiedEQData (and, for a device,
                        // nCopyVirtualID). Nothing is sent to hardware at this step.
                        if (message.EQBindFilterCommand is EQBindFilterCommand.EQBindFilterCmdCopyClick)
                        {
                            // Group copy takes the EQ from the group's own model in
                            // EQGroupMainModels, matched by group ID. It leaves nCopyVirtualID as
                            // it was. A later device paste therefore still passes its non-zero
                            // check only if some device was copied before, and it then pastes
                            // whatever CopiedEQData now holds.
                            if (mainModel.bGroupSelected)
                            {
                                int copyGroupID = mainModel.nSelectedGroupID;
                                // FirstOrDefault yields null when no group model has this ID. In
                                // that case CopiedEQData keeps its previous value.
                                var groupmainModel = mainModel.EQGroupMainModels.FirstOrDefault(p => { return p.DeviceModel.nGroupID == copyGroupID; });
                                if (groupmainModel != null)
                                {
                                    // CopiedEQData is the single shared copy source read by both
                                    // the group paste and the device paste paths below.
                                    mainModel.CopiedEQData = CreateEQDataCopy(groupmainModel);
                                }
                            }
                            else
                            {
                                // Convert.ToInt32 throws on a value that is not numeric, and that
                                // ends in the catch with an error box. The ID is stored so that a
                                // device paste can require a prior device copy (nCopyVirtualID
                                // must be non-zero).
                                var copyVirtualID = Convert.ToInt32(message.Parameter);
                                mainModel.nCopyVirtualID = copyVirtualID;
                                // The device is found by virtual ID in the global device list. Its
                                // EQ model is then matched by reference to DeviceModel, so only
                                // the model built for that exact device object qualifies.
                                var copyDevice = CCommonInfo.lstDevices.FirstOrDefault(p => { return p.nVirtualID == copyVirtualID; });
                                // If no model matches, CopiedEQData is left unchanged and the
                                // older copy, if any, remains the paste source.
                                var mainmodel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == copyDevice);
                                if (mainmodel != null)
                                {
                                    mainModel.CopiedEQData = CreateEQDataCopy(mainmodel);
                                }
                            }
                            // Set after either kind of copy, even when no source model was found
                            // and CopiedEQData kept its earlier value.
                            mainModel.bDevicePasteEQ = true;
                        }
                        // Paste pushes CopiedEQData into target models and then to online devices.
                        // A selected group pastes to every member and to the group model;
                        // otherwise only the clicked device is pasted.
                        if (message.EQBindFilterCommand is EQBindFilterCommand.EQBindFilterCmdPasteClick)
                        {
                            #region Point选中Group粘贴
                            {
                                //group点击粘贴
                                if (mainModel.bGroupSelected)
                                {
                                    // sysLoading is a window-level field rather than a local, so
                                    // the catch block can close it if the paste throws part-way.
                                    sysLoading = new SysLoading(true);
                                    // The token lets the user abort a long group paste by closing
                                    // the loading window.
                                    var cts = new CancellationTokenSource();
                                    // Closing the window, whether by the user or by the close at
                                    // the end of the paste, cancels the token. Any Task.Delay
                                    // waiting on it then throws OperationCanceledException, which
                                    // the catch treats as a quiet abort. The
                                    // IsCancellationRequested check below also stops the loop
                                    // before the next device.
                                    sysLoading.Closed += (s, e) => cts.Cancel();
                                    sysLoading.Show();
                                    // The paste body runs when either ID is non-zero. For a
                                    // selected group with ID 0, it runs only once a device copy
                                    // has set nCopyVirtualID.
                                    if (mainModel.nCopyVirtualID != 0 || mainModel.nSelectedGroupID != 0)
                                    {
                                        // Where is lazy. The query is evaluated again by ToList
                                        // for the count and once more by foreach, each time
                                        // against the current lstDevices.
                                        var devices = CCommonInfo.lstDevices.Where(p => { return p.nGroupID == mainModel.nSelectedGroupID; });
                                        if (devices != null)
                                        {
                                            int index = 0;
                                            // Total number of group members, used for the
                                            // "(n/total)" text and the progress percentage.
                                            int nTotalCount = devices.ToList().Count;
                                            foreach (var curDevice in devices)
                                            {
                                                // With nothing copied, every member is skipped, and
                                                // the group model update after the loop is skipped
                                                // for the same reason.
                                                if (mainModel.CopiedEQData == null)
                                                    continue;
                                                // Checked before each device, so a cancel that
                                                // arrives while one device is being sent takes
                                                // effect before the next device starts.
                                                if (cts.Token.IsCancellationRequested)
                                                    break;
                                                // Shows the member being pasted, for example "(1/4)"
                                                // for the first of four. index only advances for
                                                // members that are actually pasted, so skipped
                                                // members do not move the counter.
                                                sysLoading.ReceiveMessage($"Pasting {curDevice.szDeviceNameShow} ({index + 1}/{nTotalCount})");
                                                // Convert.ToUInt16 throws OverflowException for IDs
                                                // outside 0 to 65535, which ends the whole paste
                                                // through the catch.
                                                var nDeviceID = Convert.ToUInt16(curDevice.nDeviceID);
                                                // The device name must exactly match a DeviceType
                                                // member name, or Enum.Parse throws and the
                                                // remaining members are not pasted.
                                                var deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), curDevice.szDeviceName);
                                                if (mainModel.CopiedEQData != null)
                                                {
                                                    // The target model is matched by IP address, not by
                                                    // virtual ID or reference. Members without a model
                                                    // carrying the same szIpAddress are skipped without
                                                    // advancing index or progress.
                                                    var eqMainModel = mainModel.EQMainModels.FirstOrDefault(p => { return p.DeviceModel != null && p.DeviceModel.szIpAddress == curDevice.szIpAddress; });
                                                    if (eqMainModel != null)
                                                    {
                                                        //ID冲突的设备不允许粘贴(回读ID冲突的更新了，UI仍然显示旧数据的问题)
                                                        // The other members are still pasted.
                                                        if (!CheckIDConflictDevice(curDevice.bIDConflict))
                                                            continue;
                                                        // The copied data is written into the member's model
                                                        // first. Every value sent below is read back from
                                                        // eqMainModel, so the device and its UI model
                                                        // receive the same values.
                                                        CopyEQDataTo(mainModel.CopiedEQData, eqMainModel);
                                                        // Read after the copy, so it reflects the copied
                                                        // on/off state rather than the member's old one.
                                                        var isEQSelected = eqMainModel.bEQ;
                                                        // Offline members still get their model updated and
                                                        // their UI and save messages posted. Only the
                                                        // hardware sends are skipped.
                                                        if (curDevice.bOnline)
                                                        {
                                                            // In TCP mode the master switch is sent as its own
                                                            // packet, before the band batch below.
                                                            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                            {                                                               
                                                                // The master EQ switch is sent as one byte: 0xFF for
                                                                // on, 0x00 for off. It is addressed by device ID and
                                                                // IP. The null-forgiving cast assumes nDeviceID is
                                                                // set.
                                                                await CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)curDevice.nDeviceID!, PacketType.OUTPUT1, (byte)OutputCmdType.EqAllSwitch,
                                                                                                                    new byte[] { (byte)(isEQSelected ? 0xff : 0x00) }, curDevice.szIpAddress);
                                                                // Gives the device a 20 ms gap before the band
                                                                // batch. Because this delay is bound to the token,
                                                                // closing the loading window here aborts the paste.
                                                                await Task.Delay(20, cts.Token);
                                                            }
                                                            else
                                                                SendDeviceCommand(nDeviceID!, deviceType, DeviceCmdType.EQ, DeviceCmdTypeData.CreateEqSwitchData(isEQSelected));
                                                        }
                                                        // Band parameters are sent in a second step, after
                                                        // the switch state.
                                                        if (curDevice.bOnline)
                                                        {
                                                            //组和paster处理
                                                            var deviceCmds = new List<DeviceCommandInfo>();
                                                            // All 8 bands are sent whatever the length of the
                                                            // copied band list, so the member's lstInputBand
                                                            // must hold at least 8 entries. Indexing past its
                                                            // end throws and ends the paste in the catch.
                                                            for (int i = 0; i < 8; i++)
                                                            {
                                                                var inputBandData = eqMainModel.lstInputBand[i];
                                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                                {
                                                                    // 多指令复合发送
                                                                    int bandIndex = i;
                                                                    // Each band produces one command per TCPEqTransMap
                                                                    // entry. With N entries, a member receives 8 × N
                                                                    // commands, all in a single batch.
                                                                    foreach (var commandPair in MainWindow.TCPEqTransMap)
                                                                    {
                                                                        var (cmdType, getDataFunc) = commandPair.Value;
                                                                        // Each map entry holds the command code for the
                                                                        // first band, and band i uses that code plus i. For
                                                                        // i = 3 the code is the base plus 3, so the per-band
                                                                        // codes of one parameter must be consecutive values.
                                                                        var actualCmdType = (OutputCmdType)((byte)cmdType + bandIndex);

                                                                        // 同时发送所有参数
                                                                        deviceCmds.Add(new DeviceCommandInfo
                                                                        {
                                                                            DeviceId = nDeviceID,
                                                                            PacketType = PacketType.OUTPUT1,
                                                                            CmdType = (byte)actualCmdType,
                                                                            CmdData = getDataFunc(inputBandData),
                                                                            IPDestination = curDevice.szIpAddress
                                                                        });
                                                                    }
                                                                }
                                                                else
                                                                    SendEQBandCommand(nDeviceID, deviceType, i, inputBandData);
                                                            }
                                                            // TCP采用批量提交
                                                            if (deviceCmds.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                            {
                                                                // One batched call per member carries every band
                                                                // parameter collected above. The list is filled only
                                                                // in TCP mode, which the mode check repeats.
                                                                await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCmds);
                                                                // A 20 ms gap after the batch. It is bound to the
                                                                // token, so a cancel here also aborts the paste.
                                                                await Task.Delay(20, cts.Token);
                                                            }
                                                        }
                                                        // Not awaited. The UI refresh and state-save
                                                        // messages run on a thread-pool thread while the
                                                        // loop moves on to the next member. Each lambda
                                                        // captures its own curDevice, because a foreach
                                                        // variable is fresh per iteration in current C#.
                                                        _ = Task.Run(() => { 
                                                            //更新一屏多设备UI
                                                            WndMessager.SendMessage((int)MainEventCmd.EQUpdateUICommand, (long)curDevice.nVirtualID!);
                                                            WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, curDevice);
                                                        });
                                                        // Progress is the share of pasted members. The
                                                        // second of four gives (1 + 1) / 4 × 100 = 50.
                                                        double dProgress = (double)(index + 1) / nTotalCount * 100;
                                                        sysLoading.UpdateProgress(dProgress);
                                                        // The pre-increment advances index before the
                                                        // comparison. The 20 ms pause therefore falls
                                                        // between members but not after the last one.
                                                        if (++index < nTotalCount)
                                                            await Task.Delay(20, cts.Token);
                                                    }
                                                }
                                            }                                            
                                        }
                                        // After the members, the group's own model is brought in
                                        // line with the copied data so the group view shows the
                                        // pasted EQ.
                                        int nGroupID = mainModel.nSelectedGroupID;
                                        var curPasteGroupEQ = mainModel.EQGroupMainModels.FirstOrDefault(p => { return p.DeviceModel.nGroupID == nGroupID; });
                                        // Without copied data (paste before any copy) there is
                                        // nothing to write into the group's model either.
                                        if (curPasteGroupEQ != null && mainModel.CopiedEQData != null)
                                        {
                                            // The group model's master switch takes the copied
                                            // on/off state.
                                            curPasteGroupEQ.bEQ = mainModel.CopiedEQData.bEQ;
                                            var inputBands = mainModel.CopiedEQData.lstInputBand;
                                            if (inputBands != null)
                                            {
                                                // Band fields are copied one by one instead of
                                                // replacing the band objects, so the group model
                                                // keeps its own InputBandModel instances. Its list
                                                // must be at least as long as the copied list. Null
                                                // slots are filled with a new InputBandModel before
                                                // the fields are written.
                                                for (int i = 0; i < inputBands.Count; i++)
                                                {
                                                    if (curPasteGroupEQ.lstInputBand[i] == null)
                                                        curPasteGroupEQ.lstInputBand[i] = new InputBandModel();
                                                    curPasteGroupEQ.lstInputBand[i].dFreq = inputBands[i].dFreq;
                                                    curPasteGroupEQ.lstInputBand[i].dGain = inputBands[i].dGain;
                                                    curPasteGroupEQ.lstInputBand[i].dQ = inputBands[i].dQ;
                                                    curPasteGroupEQ.lstInputBand[i].nBandType = inputBands[i].nBandType;
                                                    curPasteGroupEQ.lstInputBand[i].nSlpoe = inputBands[i].nSlpoe;
                                                    curPasteGroupEQ.lstInputBand[i].bBypass = inputBands[i].bBypass;
                                                }
                                            }
                                            // Awaited, so the completion text below appears only
                                            // after the group refresh and save messages have been
                                            // posted.
                                            await Task.Run(() =>
                                            {
                                                // Refreshes the group view by group ID. The
                                                // null-forgiving cast assumes the group model's
                                                // nGroupID is set.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateGroupCommand, (long)curPasteGroupEQ.DeviceModel.nGroupID!);
                                                // Passes the group model's DeviceModel to the save
                                                // handler, the same way member devices are passed
                                                // for their own saves.
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, curPasteGroupEQ.DeviceModel);
                                            });
                                        }
                                        // Shown even when some members were skipped for having no
                                        // model or an ID conflict.
                                        sysLoading.ReceiveMessage("The EQ configuration has been successfully imported and applied！");
                                        // Keeps the message visible for WINMESSAGE_DELAY. Closing
                                        // the window during this wait throws
                                        // OperationCanceledException, which the catch swallows.
                                        await Task.Delay(WINMESSAGE_DELAY, cts.Token);
                                        // Closing also cancels the token through the Closed
                                        // handler. Nothing awaits it afterwards, so that cancel
                                        // has no further effect.
                                        sysLoading.Close();
                                    }                                        
                                }
                                //点击设备粘贴
                                else
                                {
                                    // For a device paste, the parameter is the target's virtual
                                    // ID. Both IDs must be non-zero, so a paste before any device
                                    // copy returns at once, and finally still resumes querying.
                                    // This path shows no loading window.
                                    mainModel.nPasteVirtualID = Convert.ToInt32(message.Parameter);
                                    if (mainModel.nCopyVirtualID == 0 || mainModel.nPasteVirtualID == 0)
                                        return;
                                    // The target must still exist in lstDevices. Otherwise nothing
                                    // happens.
                                    var paste = CCommonInfo.lstDevices.FirstOrDefault(p => { return p.nVirtualID == mainModel.nPasteVirtualID; });
                                    // The copy source device is looked up only as an existence
                                    // check. The data pasted comes from CopiedEQData, not from
                                    // this device.
                                    var copy = CCommonInfo.lstDevices.FirstOrDefault(p => { return p.nVirtualID == mainModel.nCopyVirtualID; });
                                    if (paste != null && copy != null && mainModel.CopiedEQData != null)
                                    {
                                        // The same conversions as the group path. An ID over 65535
                                        // or an unknown device name throws and ends in the catch.
                                        var nDeviceID = Convert.ToUInt16(paste.nDeviceID);
                                        var deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), paste.szDeviceName);
                                        // Like the group path, the target model is matched by IP
                                        // address.
                                        var eqMainModel = mainModel.EQMainModels.FirstOrDefault(p => { return p.DeviceModel != null && p.DeviceModel.szIpAddress == paste.szIpAddress; });
                                        var CopiedEQData = mainModel.CopiedEQData;
                                        if (eqMainModel != null && CopiedEQData != null)
                                        {
                                            // The target model is overwritten here, before the
                                            // ID-conflict check below. A conflicting device
                                            // therefore keeps the pasted values in its model, but
                                            // nothing is sent, refreshed or saved for it.
                                            eqMainModel.bEQ = CopiedEQData.bEQ;
                                            // The copy is done inline instead of through
                                            // CopyEQDataTo, and only bEQ and the six band fields
                                            // are transferred.
                                            var inputBands = CopiedEQData.lstInputBand;
                                            if (inputBands != null)
                                            {
                                                for (int i = 0; i < inputBands.Count; i++)
                                                {
                                                    if (eqMainModel.lstInputBand[i] == null)
                                                        eqMainModel.lstInputBand[i] = new InputBandModel();
                                                    eqMainModel.lstInputBand[i].dFreq = inputBands[i].dFreq;
                                                    eqMainModel.lstInputBand[i].dGain = inputBands[i].dGain;
                                                    eqMainModel.lstInputBand[i].dQ = inputBands[i].dQ;
                                                    eqMainModel.lstInputBand[i].nBandType = inputBands[i].nBandType;
                                                    eqMainModel.lstInputBand[i].nSlpoe = inputBands[i].nSlpoe;
                                                    eqMainModel.lstInputBand[i].bBypass = inputBands[i].bBypass;
                                                }
                                            }
                                            //ID冲突的设备不允许粘贴(回读ID冲突的更新了，UI仍然显示旧数据的问题)
                                            if (!CheckIDConflictDevice(paste.bIDConflict))
                                                return;
                                            // Read after the copy, so the switch state sent is the
                                            // pasted one.
                                            var isEQSelected = eqMainModel.bEQ;
                                            if (paste.bOnline)
                                            {
                                                // The TCP switch packet is sent first, then the band
                                                // parameters below.
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {                                                    
                                                    // One-byte master switch payload: 0xFF for on, 0x00
                                                    // for off.
                                                    await CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)paste.nDeviceID!, PacketType.OUTPUT1, (byte)OutputCmdType.EqAllSwitch,
                                                                                                        new byte[] { (byte)(isEQSelected ? 0xff : 0x00) }, paste.szIpAddress);
                                                    // This delay has no token because the device paste
                                                    // has no loading window to cancel it.
                                                    await Task.Delay(20);
                                                }
                                                else
                                                    SendDeviceCommand(nDeviceID!, deviceType, DeviceCmdType.EQ, DeviceCmdTypeData.CreateEqSwitchData(isEQSelected));
                                            }
                                            // Offline targets keep the updated model and still get
                                            // the UI and save messages, but no packets.
                                            if (paste.bOnline)
                                            {
                                                var deviceCmds = new List<DeviceCommandInfo>();
                                                // All 8 bands are sent, so the target model must
                                                // hold at least 8 band entries.
                                                for (int i = 0; i < 8; i++)
                                                {
                                                    var inputBandData = eqMainModel.lstInputBand[i];
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // 多指令复合发送
                                                        int bandIndex = i;
                                                        // As in the group paste, every TCPEqTransMap entry
                                                        // is queued for each band, giving 8 × N commands in
                                                        // one batch.
                                                        foreach (var commandPair in MainWindow.TCPEqTransMap)
                                                        {
                                                            var (cmdType, getDataFunc) = commandPair.Value;
                                                            // The band index is added to the first-band command
                                                            // code of each parameter, so band 5 uses the base
                                                            // code plus 5.
                                                            var actualCmdType = (OutputCmdType)((byte)cmdType + bandIndex);

                                                            // 同时发送所有参数
                                                            deviceCmds.Add(new DeviceCommandInfo
                                                            {
                                                                DeviceId = nDeviceID,
                                                                PacketType = PacketType.OUTPUT1,
                                                                CmdType = (byte)actualCmdType,
                                                                CmdData = getDataFunc(inputBandData),
                                                                IPDestination = paste.szIpAddress
                                                            });
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // In the other mode, each band goes out at once
                                                        // through SendEQBandCommand.
                                                        SendEQBandCommand(nDeviceID, deviceType, i, inputBandData);
                                                        // Unlike the group paste, this path waits 20 ms
                                                        // after each band, so 8 bands take at least 160 ms.
                                                        await Task.Delay(20);
                                                    }
                                                }
                                                // TCP采用批量提交
                                                if (deviceCmds.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // A single batched call for all band commands of the
                                                    // target.
                                                    await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCmds);
                                                    await Task.Delay(20);
                                                }
                                            }
                                            // Awaited, unlike the group paste, so the handler
                                            // finishes only after both messages have been posted.
                                            await Task.Run(() => {
                                                //更新一屏多设备UI
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateUICommand, (long)paste.nVirtualID!);
                                                // The target device itself is passed as the save
                                                // payload.
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, paste);
                                            });
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
                // BindFilter payloads carry one edit: a band index (nPointIndex), a value
                // (commandValue) and the target group or virtual ID. The message's
                // EQBindFilterCommand selects which field the edit changes.
                if (message.Parameter is BindFilter bindFilter)
                {
                    //bindFilter.nGroupID copy的数据，通过Cmd为判断copy的对象
                    //bindFilter.nVirtualID 当前拖到设备上的ID
                    {
                        #region 点编组下具体设备上进行filter相关处理    
                        //目的：一个UI对应一个UI类，操作主要使用UIEQMainModel
                        if (mainModel.bGroupSelected)
                        {
                            // Defaults to false if no group model matches. A group switch click
                            // then turns EQ off on every member.
                            bool bEQ=false;
                            int nGroupID = bindFilter.nGroupID;
                            // Scans the group models for the first one with this group ID. bEQ is
                            // read from it for the switch case, and the loop stops at that first
                            // match.
                            for (int i = 0; i < mainModel.EQGroupMainModels.Count; i++)
                            {
                                var groupmainModel = new EQMainModel();
                                if (mainModel.EQGroupMainModels[i].DeviceModel.nGroupID == nGroupID)
                                {
                                    bEQ = mainModel.EQGroupMainModels[i].bEQ;
                                    groupmainModel = mainModel.EQGroupMainModels[i];
                                    // A group flatten resets the group model's own bands and
                                    // switch. Its chart is then redrawn through ChangeChartUI(0)
                                    // on a thread-pool thread, and the members are flattened in
                                    // the loop below.
                                    if (message.EQBindFilterCommand == EQBindFilterCommand.EQBindFilterCmdFlatClick && groupmainModel != null)
                                    {
                                        groupmainModel.InitBind(true);
                                        groupmainModel.bEQ = false;
                                        await Task.Run(() => 
                                        {
                                            groupmainModel.EQChartModel.ChangeChartUI(0);
                                        });
                                    }
                                    break;
                                }
                            }
                            // Collects TCP commands for all members. They are sent in one batch
                            // after the loop, so nothing reaches a TCP device until every member
                            // has been processed.
                            List<DeviceCommandInfo> deviceCmds = new List<DeviceCommandInfo>();
                            // ToList takes a snapshot of the members. An empty group returns here,
                            // and finally still resumes status queries.
                            var lstDevices = CCommonInfo.lstDevices.Where(p => { return p.nGroupID == nGroupID; }).ToList();
                            if (lstDevices.Count == 0)
                                return;
                            for (int i = 0; i < lstDevices.Count; i++)
                            {
                                var device = lstDevices[i];
                                // An unknown device name throws here. That aborts the loop, so the
                                // batch collected for earlier members is never sent.
                                var deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);
                                // Member models are matched by virtual ID, which dereferences
                                // DeviceModel. Members without a model are skipped.
                                var mainmodel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel.nVirtualID == device.nVirtualID);
                                if (mainmodel != null)
                                {           
                                    // Each case updates the member's model, then queues a TCP
                                    // command or sends directly in the other mode, and most cases
                                    // then post UI and save messages for the member.
                                    switch (message.EQBindFilterCommand)
                                    {
                                        //更加效果图
                                        case EQBindFilterCommand.EQBindFilterCmdButtonClick:
                                        {
                                            // Every member takes the group model's switch state
                                            // read above, so one group click sets all members to
                                            // the same on/off value.
                                            mainmodel.bEQ = bEQ;
                                            if (device.bOnline)
                                            {
                                                // TCP时增加到批量指令集合
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // 0xFF for on and 0x00 for off, the same encoding as
                                                    // the paste path.
                                                    byte[] eqState = new byte[] { (byte)(mainmodel.bEQ ? 0xff : 0x00) };
                                                    deviceCmds.Add(new DeviceCommandInfo
                                                    {
                                                        DeviceId = (ushort)device.nDeviceID!,
                                                        PacketType = PacketType.OUTPUT1,
                                                        CmdType = (byte)OutputCmdType.EqAllSwitch,
                                                        CmdData = eqState,
                                                        IPDestination = device.szIpAddress
                                                    });
                                                }
                                                else
                                                {
                                                    // In the other mode the switch is sent at once, not
                                                    // batched.
                                                    SendDeviceCommand((uint)device.nDeviceID!, deviceType, DeviceCmdType.EQ, DeviceCmdTypeData.CreateEqSwitchData(mainmodel.bEQ));
                                                }                                               
                                            }
                                            // Awaited for each member, so the loop waits for each
                                            // member's messages to be posted before handling the
                                            // next one.
                                            await Task.Run(() => {
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateUICommand, (long)device.nVirtualID!);
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdFlatClick:
                                        {
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // The flatten command takes a fixed one-byte
                                                    // payload, 0xAA, with no per-band data.
                                                    byte[] eqState = new byte[] { 0xAA };
                                                    deviceCmds.Add(new DeviceCommandInfo
                                                    {
                                                        DeviceId = (ushort)device.nDeviceID!,
                                                        PacketType = PacketType.OUTPUT1,
                                                        CmdType = (byte)OutputCmdType.EqFlatten,
                                                        CmdData = eqState,
                                                        IPDestination = device.szIpAddress
                                                    });
                                                }
                                                else
                                                {
                                                    SendDeviceCommand((uint)device.nDeviceID!, deviceType, DeviceCmdType.FLATTEN, DeviceCmdTypeData.CreateFlattenData());
                                                }                                            
                                            }
                                            // The member model is reset after the send is queued,
                                            // whether or not the device is online. This case posts
                                            // no per-member UI or save message.
                                            mainmodel.InitBind(true);
                                            mainmodel.bEQ = false;
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdDisableClick:
                                        {
                                            // nPointIndex picks the band. A value outside the
                                            // member's band list throws and aborts the rest of the
                                            // group.
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // Convert.ToBoolean accepts a bool, a number (non-zero
                                            // gives true) or a "True"/"False" string.
                                            inputband.bBypass = Convert.ToBoolean(bindFilter.commandValue);
                                            if (device.bOnline)
                                            {
                                                // TCP时增加到批量指令集合
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // Maps the command to its key in TCPEqTransMap. If
                                                    // the key is missing, the model still changes but
                                                    // nothing is queued for this member.
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var bypassMapping))
                                                    {
                                                        var (cmdType, dataFunc) = bypassMapping;

                                                        // The map's data function builds the payload from
                                                        // the whole band model, not only from the changed
                                                        // field.
                                                        byte[] bypassData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = bypassData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }
                                            await Task.Run(() => {
                                                // The reported index comes from the band's own
                                                // nBandNo minus one, not from nPointIndex, so
                                                // nBandNo 3 is reported as index 2. Only the changed
                                                // field is filled in, with nGroupID set to -1.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, bypass = inputband.bBypass, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });                                              
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdFilterClick:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // Convert.ToInt16 throws for values outside -32768 to
                                            // 32767, which aborts the rest of the group.
                                            inputband.nBandType = Convert.ToInt16(bindFilter.commandValue);
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // Same lookup as the bypass case, keyed by the
                                                    // filter-type command. A missing key means no TCP
                                                    // command for this member.
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var filterMapping))
                                                    {
                                                        var (cmdType, dataFunc) = filterMapping;

                                                        byte[] filterTypeData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = filterTypeData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }                                            
                                            await Task.Run(() => {
                                                // Only nBandType is carried as the changed field in
                                                // this update message.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, nBandType = inputband.nBandType, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });                                           
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdSlopefilterClick:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // The slope is stored in the model even when it is not
                                            // sent below.
                                            inputband.nSlpoe = Convert.ToInt16(bindFilter.commandValue);
                                            // The slope is sent only when the band type is neither
                                            // 0 nor 5. The model update and the UI and save
                                            // messages still happen for those types.
                                            if (device.bOnline && inputband.nBandType != 0 && inputband.nBandType != 5)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var slopeMapping))
                                                    {
                                                        var (cmdType, dataFunc) = slopeMapping;

                                                        // The payload is built from the band model, which
                                                        // already holds the new slope.
                                                        byte[] slopeData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = slopeData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }
                                            await Task.Run(() => {
                                                // The update carries the band's nSlpoe as nSlope.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, nSlope = inputband.nSlpoe, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });                                          
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdQValueSet:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            inputband.dQ = Convert.ToDouble(bindFilter.commandValue);
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var qMapping))
                                                    {
                                                        var (cmdType, dataFunc) = qMapping;

                                                        // The Q payload is built from the updated band
                                                        // model.
                                                        byte[] qData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = qData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }
                                            
                                            await Task.Run(() => {
                                                // The update carries only the new dQ for this band.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, dQ = inputband.dQ, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdFreqSet:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // The frequency is stored as a double here. How it is
                                            // encoded for TCP is left to the map's data function.
                                            inputband.dFreq = Convert.ToDouble(bindFilter.commandValue);
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var freqMapping))
                                                    {
                                                        var (cmdType, dataFunc) = freqMapping;

                                                        byte[] freqData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = freqData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }                                            
                                            await Task.Run(() => {
                                                // The update carries only the new dFreq.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, dFreq = inputband.dFreq, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });                                          
                                                
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdGainSet:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // The gain is stored as given. Any range limits are
                                            // left to the map's data function or the device.
                                            inputband.dGain = Convert.ToDouble(bindFilter.commandValue);
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(message.EQBindFilterCommand);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var gainMapping))
                                                    {
                                                        var (cmdType, dataFunc) = gainMapping;

                                                        byte[] gainData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = gainData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }                                            
                                            await Task.Run(() => {
                                                // The update carries only the new dGain.
                                                WndMessager.SendMessage((int)MainEventCmd.EQUpdateBandCommand, new BindFilter() {nVirtualID = device.nVirtualID, nPointIndex = inputband.nBandNo - 1, dGain = inputband.dGain, nGroupID = -1 });
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });
                                            
                                            break;
                                        }
                                        case EQBindFilterCommand.EQBindFilterCmdFGValueSet:
                                        {
                                            var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                            // A combined frequency and gain edit expects exactly
                                            // two boxed doubles. Boxed ints, such as {1000, -3},
                                            // fail the double test, so the band keeps its old
                                            // values, yet the commands below are still sent with
                                            // them.
                                            object[] freqGain = bindFilter.commandValue as object[];
                                            if (freqGain != null && freqGain.Length == 2 && freqGain[0] is double && freqGain[1] is double)
                                            {
                                                double freq = (double)freqGain[0];
                                                double gain = (double)freqGain[1];
                                                inputband.dFreq = freq;
                                                inputband.dGain = gain;
                                                // Also mirrors the values into the group model at
                                                // the same position i as this member, but only if
                                                // that entry's group ID matches. The group model
                                                // found earlier is not used here.
                                                if (i < mainModel.EQGroupMainModels.Count && mainModel.EQGroupMainModels[i].DeviceModel.nGroupID == nGroupID)
                                                {
                                                    var bandData = mainModel.EQGroupMainModels[i];
                                                    if (bandData != null) 
                                                    {
                                                        bandData.lstInputBand[bindFilter.nPointIndex].dFreq = freq;
                                                        bandData.lstInputBand[bindFilter.nPointIndex].dGain = gain;
                                                    }
                                                }
                                            }
                                            if (device.bOnline)
                                            {
                                                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                {
                                                    // 先Gain后Frequency（和原UDP设计保持一致）
                                                    string cmdKey = TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdGainSet);
                                                    // Gain is queued first so it precedes frequency in
                                                    // the batch.
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(cmdKey, out var gainMapping))
                                                    {
                                                        var (cmdType, dataFunc) = gainMapping;

                                                        byte[] gainData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = gainData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                    
                                                    // The frequency command follows the gain command for
                                                    // the same band.
                                                    string freqKey = TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdFreqSet);
                                                    if (MainWindow.TCPEqTransMap.TryGetValue(freqKey, out var freqMapping))
                                                    {
                                                        var (cmdType, dataFunc) = freqMapping;

                                                        byte[] freqData = dataFunc(inputband);

                                                        deviceCmds.Add(new DeviceCommandInfo
                                                        {
                                                            DeviceId = (ushort)device.nDeviceID!,
                                                            PacketType = PacketType.OUTPUT1,
                                                            CmdType = (byte)((byte)cmdType + bindFilter.nPointIndex),
                                                            CmdData = freqData,
                                                            IPDestination = device.szIpAddress
                                                        });
                                                    }
                                                }
                                                else
                                                    SendEQBandCommand((uint)device.nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                            }
                                            // This case posts only the save message. No band
                                            // update message is sent for a combined edit.
                                            await Task.Run(() => {
                                                WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                            });
                                            break;
                                        }
                                    }
                                }
                            }

                            // 发送批量复合指令（仅TCP模式）
                            if (CCommonInfo.communicationMode == CommunicationMode.TCP && deviceCmds.Count > 0)
                            {
                                // The single batched send for every member in the group. If it
                                // throws, the catch shows the error.
                                await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCmds);
                            }
                        }
                        #endregion
                        #region 点设备上进行filter相关处理
                        else
                        {
                            #region 一屏多设备更新（TCP优化）
                            // A single-device edit sends at once, with no batching. Except for
                            // flatten, these cases post no UI or save message.
                            var nVirtualID = bindFilter.nVirtualID;
                            var device = CCommonInfo.lstDevices.FirstOrDefault(p => { return p.nVirtualID == nVirtualID; });
                            if (device != null)
                            {
                                // An ID over 65535 throws here, before anything is changed.
                                var nDeviceID = Convert.ToUInt16(device.nDeviceID);
                                var deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);
                                
                                //更改效果图
                                var mainmodel = mainModel.EQMainModels
                                    .FirstOrDefault(p => p.DeviceModel == device);
                                // The model is matched by reference to the device object. With no
                                // match, the message is ignored.
                                if (mainmodel != null)
                                {
                                    switch (message.EQBindFilterCommand)
                                    {
                                        case EQBindFilterCommand.EQBindFilterCmdButtonClick:
                                            {
                                                // Reads the switch state already in the model
                                                // without changing it, and sends that state.
                                                bool eqState = mainmodel.bEQ;
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // 0xFF for on and 0x00 for off.
                                                        byte[] eqData = new byte[] { (byte)(eqState ? 0xff : 0x00) };
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            (byte)OutputCmdType.EqAllSwitch,
                                                            eqData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendDeviceCommand(nDeviceID!, deviceType, DeviceCmdType.EQ, DeviceCmdTypeData.CreateEqSwitchData(eqState));
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdFlatClick:
                                            {
                                                // Flatten is sent only to online devices, but the
                                                // model is reset below in every case.
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // The same fixed 0xAA flatten payload as the group
                                                        // path.
                                                        byte[] eqData = new byte[] { 0xAA };
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            (byte)OutputCmdType.EqFlatten,
                                                            eqData,
                                                            device.szIpAddress);
                                                    }
                                                    else        
                                                        SendDeviceCommand(nDeviceID!, deviceType, DeviceCmdType.FLATTEN, DeviceCmdTypeData.CreateFlattenData());
                                                }
                                                // Resets the model's bands and turns EQ off, then
                                                // refreshes the view and posts the save.
                                                mainmodel.InitBind(true);
                                                mainmodel.bEQ = false;
                                                // Awaited, so both messages are posted before the
                                                // handler returns.
                                                await Task.Run(() => {
                                                    WndMessager.SendMessage((int)MainEventCmd.EQUpdateUICommand, (long)device.nVirtualID!);
                                                    WndMessager.SendMessage((int)MainEventCmd.SaveEQStateCommand, device);
                                                });
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdDisableClick:
                                            {
                                                // An out-of-range nPointIndex throws and ends in the
                                                // catch with an error box.
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                inputband.bBypass = Convert.ToBoolean(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // The bypass byte is written here rather than
                                                        // through the map. A bypassed band is sent as 0x00
                                                        // and an active band as 0xFF.
                                                        byte[] bypassData = new byte[] { (byte)(inputband.bBypass ? 0x00 : 0xFF) };

                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdDisableClick, bindFilter.nPointIndex),
                                                            bypassData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdFilterClick:
                                            {
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                // Convert.ToInt16 throws for values outside the
                                                // short range.
                                                inputband.nBandType = Convert.ToInt16(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // Builds the payload directly from the band type,
                                                        // without the map used by the group path.
                                                        byte[] filterTypeData = TCPDeviceCmdTypeData.CreateEqBandFilterTypeData(inputband.nBandType);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(message.EQBindFilterCommand, bindFilter.nPointIndex),
                                                            filterTypeData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdSlopefilterClick:
                                            {
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                // Unlike the group path, the slope is sent here
                                                // whatever the band type.
                                                inputband.nSlpoe = Convert.ToInt16(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // Slope payload built from the stored nSlpoe.
                                                        byte[] slopeData = TCPDeviceCmdTypeData.CreateEQBandSlopeData(inputband.nSlpoe);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(message.EQBindFilterCommand, bindFilter.nPointIndex),
                                                            slopeData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdQValueSet:
                                            {
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                inputband.dQ = Convert.ToDouble(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // Q payload built straight from the stored dQ.
                                                        byte[] qData = TCPDeviceCmdTypeData.CreateEQBandQData(inputband.dQ);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(message.EQBindFilterCommand, bindFilter.nPointIndex),
                                                            qData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdFreqSet:
                                            {
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                inputband.dFreq = Convert.ToDouble(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // The cast truncates toward zero, so 1000.9 Hz is
                                                        // sent as 1000.
                                                        byte[] freqData = TCPDeviceCmdTypeData.CreateEQBandFrequencyData((int)inputband.dFreq);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(message.EQBindFilterCommand, bindFilter.nPointIndex),
                                                            freqData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdGainSet:
                                            {
                                                var inputband = mainmodel.lstInputBand[bindFilter.nPointIndex];
                                                inputband.dGain = Convert.ToDouble(bindFilter.commandValue);
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // Gain payload built from the stored dGain.
                                                        byte[] gainData = TCPDeviceCmdTypeData.CreateEQBandBoostData(inputband.dGain);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(message.EQBindFilterCommand, bindFilter.nPointIndex),
                                                            gainData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;
                                            }

                                        case EQBindFilterCommand.EQBindFilterCmdFGValueSet:
                                            {
                                                // Finds the model again by virtual ID instead of
                                                // using mainmodel. If none matches, the handler
                                                // returns without sending.
                                                var eqMainModel = mainModel.EQMainModels.FirstOrDefault(p => { return p.DeviceModel.nVirtualID == nVirtualID; });
                                                if (eqMainModel == null)
                                                    return;
                                                var inputband = eqMainModel.lstInputBand[bindFilter.nPointIndex];
                                                object[] freqGain = bindFilter.commandValue as object[];
                                                // The same two-double test as the group path. Other
                                                // payloads leave the band unchanged, but its current
                                                // values are still sent.
                                                if (freqGain != null && freqGain.Length == 2 && freqGain[0] is double && freqGain[1] is double)
                                                {
                                                    double freq = (double)freqGain[0];
                                                    double gain = (double)freqGain[1];
                                                    inputband.dFreq = freq;
                                                    inputband.dGain = gain;
                                                }
                                                if (device.bOnline)
                                                {
                                                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                                                    {
                                                        // 先Gain后Frequency（和原UDP设计保持一致）
                                                        byte[] gainData = TCPDeviceCmdTypeData.CreateEQBandBoostData(inputband.dGain);
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdGainSet, bindFilter.nPointIndex),
                                                            gainData,
                                                            device.szIpAddress);
                                                        // A 20 ms gap between the gain packet and the
                                                        // frequency packet.
                                                        await Task.Delay(20);

                                                        // Convert.ToInt16 rounds half to even, so 1000.5
                                                        // becomes 1000 and 1001.5 becomes 1002. Values above
                                                        // 32767 throw OverflowException, and the gain has
                                                        // then already been sent.
                                                        byte[] freqData = TCPDeviceCmdTypeData.CreateEQBandFrequencyData(Convert.ToInt16(inputband.dFreq));
                                                        await CCommonInfo.TcpShortManager.SendDeviceCommand(
                                                            nDeviceID!,
                                                            PacketType.OUTPUT1,
                                                            TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdFreqSet, bindFilter.nPointIndex),
                                                            freqData,
                                                            device.szIpAddress);
                                                    }
                                                    else
                                                        SendEQBandCommand(nDeviceID!, deviceType, bindFilter.nPointIndex, inputband);
                                                }
                                                break;

                                            }
                                    }
                                }
                            }
                            #endregion
                        }
                        #endregion
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Closing the loading window cancels a paste and ends it here; any other error is
                // shown, and a paste's loading window is closed.
                if (message.EQBindFilterCommand is EQBindFilterCommand.EQBindFilterCmdPasteClick && sysLoading?.IsLoaded == true)
                    sysLoading.Close();
                // Task.Delay with a cancelled token throws TaskCanceledException, a subclass of
                // OperationCanceledException. Closing the loading window therefore ends a paste
                // silently, while any other error is shown in a message box.
                if (ex is not OperationCanceledException)
                    MessageBox.Show($"An error occurred while applying the EQ settings.：{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including returns and caught exceptions, so status querying
                // always resumes after an EQ message.
                ResumeDeviceStatusQuery();
            }
        }
    }
}
