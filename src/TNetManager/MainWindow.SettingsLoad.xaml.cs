/*
 * Handles the EQ panel's Flatten, SaveEQ and LoadEQ events, and applies saved settings to the live
 * speaker models and to the speakers themselves. Flatten asks for confirmation and passes the
 * answer back to the ucEQ control. SaveEQ serialises the selected device's input bands to JSON,
 * encrypts the result and writes it to a .dyeq file. LoadEQ reverses those steps and hands the
 * data to SynLoad, which confirms the load, opens a loading window and starts LoadDevicesAsync in
 * the background. LoadDevicesAsync copies the bands into the device and group EQ models, redraws
 * the charts and sends each online device its full parameter set through
 * SendDeviceCommandsSerialAsync, over TCP or over the other command path.
 * UpdateDeviceCommandFromFileLoad applies one saved device's settings field by field, and the last
 * helpers pick HPF defaults, add device controls and find the highest virtual ID.
 */
using MELVILIX.BLService;
using MELVILIX.DIComm;
using DY.UIControl;
using MELVILIX.UIDevice;
using MELVILIX.VMModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TNetManager;

public partial class MainWindow : Window
{
    #region EQ 操作与文件加载
    /// <summary>
    /// Dispatches on the text of e.Message. The three event names are tested one after another with
    /// no else, so a message runs only the block whose text it matches, and any other text does
    /// nothing.
    /// </summary>
    private void UcEQ_FlattenButtonClicked(object sender, FlattenEventArgs e)
    {

        string szEventType = e.Message.ToString();
        string txconfirm = "";
        if (szEventType == "Flatten")
        {
            txconfirm = "All the gain of EQ points will set to 0dB. Do you want to continue?";
            // Only a dialog result of true counts as consent. A null result, as from closing the
            // window, is treated the same as No.
            var confirmOverallWin = new SysConfirmWin("Warning", txconfirm, true, false, false) { };
            bool? confirmDialogResult = confirmOverallWin.ShowDialog();
            // If the sender is not a ucEQ, the user's answer is dropped and the control is never
            // told.
            var controlSender = sender as ucEQ;
            if (controlSender != null)
            {
                if (confirmDialogResult == true)
                {
                    // The control is told the answer in both cases: true only when the dialog
                    // returned true, false otherwise.
                    controlSender.HandleFlattenConfirmResult(true);
                }
                else
                {
                    controlSender.HandleFlattenConfirmResult(false);
                }

            }
        }
        if (szEventType == "SaveEQ")
        {
            // The EQ model is matched by DeviceModel reference, not by ID. It must therefore be
            // the same object that lstDevices holds.
            EQMainModel curEQModel = null;
            // For a group selection, the first device found with the selected group ID supplies
            // the bands. In a group of three speakers, for example, only the first one's EQ is
            // saved.
            if (mainModel.bGroupSelected)
            {
                int nGroupID = mainModel.nSelectedGroupID;
                var curDeviceCopy = CCommonInfo.lstDevices.FirstOrDefault(p => p.nGroupID == nGroupID);
                if (curDeviceCopy != null)
                {
                    curEQModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == curDeviceCopy);
                }
            }
            else
            {
                // A single selection is matched by virtual ID against CCommonInfo.DeviceSelected,
                // and then by reference against the EQ models.
                var curDeviceCopy = CCommonInfo.lstDevices.FirstOrDefault(p => p.nVirtualID == CCommonInfo.DeviceSelected.nVirtualID);
                if (curDeviceCopy != null)
                {
                    curEQModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == curDeviceCopy);
                }
            }
            
            // Nothing to save for a selection without an EQ model (an empty group, say).
            if (curEQModel == null) return;
            // The save prompt appears only after a model has been found, and the file dialog
            // appears only after the user accepts the prompt.
            txconfirm = "Would you like to save the EQ setttings?";
            var confirmOverallWin = new SysConfirmWin("Notification", txconfirm, true, true, true) { };
            bool? confirmDialogResult = confirmOverallWin.ShowDialog();
            if (confirmDialogResult == true)
            {
                //弹出保存文件对话框
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                // The first filter entry offers the .dyeq extension, which is the one the LoadEQ
                // branch filters on. The second entry allows any file.
                saveFileDialog.Filter = "文档(*.dyeq)|*.dyeq|所有文件(*.*)|*.*";
                // Cancelling the save dialog writes nothing.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // 获取文件路径
                    string filePath = saveFileDialog.FileName;


                    // 将ObservableCollection对象转换为JSON字符串
                    var configEQData = new CCommonInfo.ConfigurationEQData()
                    {
                        InputBandModels = curEQModel.lstInputBand
                    };
                    
                    // Only InputBandModels is filled in here, so the saved JSON carries the band
                    // list. Device parameters such as gain and delay are not part of it.
                    var EQdata = JsonSerializer.Serialize(configEQData);
                    // The JSON is encrypted before it is written. LoadEQ undoes this in reverse
                    // order: it reads the text, calls DecryptData, then deserialises.
                    string json = CCommonInfo.EncryptData(EQdata);
                    CCommonInfo.SaveToFile(filePath, json);

                }
            }
        }
        // Cancelling the open dialog does nothing. Accepting it leads to a second confirmation
        // inside SynLoad before any model is touched.
        if (szEventType == "LoadEQ")
        {
            // 创建一个OpenFileDialog对象
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            // 设置文件过滤器，显示EQ配置文件
            openFileDialog.Filter = "Compatible file(*.dyeq)|*.dyeq";
            // 允许多选
            openFileDialog.Multiselect = true;
            // 显示对话框并获取结果
            if (openFileDialog.ShowDialog() == true)
            {
                // Any read, decrypt or JSON error raised in this block shows the message box
                // below, and nothing is applied. Errors inside the background device load are not
                // caught here, because SynLoad starts that work without waiting for it.
                try
                {
                    // 读取文件内容
                    var encryptedTxt = File.ReadAllText(openFileDialog.FileName);
                    // 解密数据
                    var json = CCommonInfo.DecryptData(encryptedTxt);
                    // 反序列化Json数据为CCommonInfo.ConfigurationEQData对象
                    var configEQData = JsonSerializer.Deserialize<CCommonInfo.ConfigurationEQData>(json);
                    // 异步加载EQ配置
                    SynLoad(configEQData);
                


                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("加载EQ配置文件失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
    /// <summary>
    /// Runs LoadSettingInternal on a thread-pool thread so the UI thread is not blocked. Nothing
    /// follows the await, and the method is async void, so callers cannot wait for the load to
    /// finish or see its result.
    /// </summary>
    private async void SynSettingLoad(CCommonInfo.ConfigurationData configData)
    {
        await Task.Run(() =>
        {
            LoadSettingInternal(configData);
        });
    }
    /// <summary>
    /// Copies one saved device's settings onto the live device that has the same virtual ID. For an
    /// online device, it also sends each applied value over TCP or the other command path. The live
    /// device must be present in lstDevices. The order is fixed: mute, polarity, delay, gain, the
    /// AAC value and switch (non-SA only), bass mode, SA bass mode, mode switch, HPF, then LPF. An
    /// ID conflict therefore cuts off every setting after the point where it is detected.
    /// </summary>
    private void UpdateDeviceCommandFromFileLoad(DeviceModel copyDevice, bool bcheck)
    {
        int nVirtualID = copyDevice.nVirtualID;
        var curDevice = CCommonInfo.lstDevices.FirstOrDefault(p => p.nVirtualID == nVirtualID);
        // The device's current ID is captured before it is overwritten from the file copy, so
        // every command below is addressed to the ID the speaker answers to now, not the loaded
        // one.
        ushort nDeviceid = Convert.ToUInt16(curDevice.nDeviceID);
        // This changes only the model. Commands still go to nDeviceid captured above. TCP sends
        // also use curDevice.szIpAddress, which is not copied from the saved device.
        curDevice.nDeviceID = copyDevice.nDeviceID;
        // Throws if szDeviceName is not a DeviceType member name; the enum value is only used for
        // the non-TCP path but the parse runs for every call.
        DeviceType _DeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), curDevice.szDeviceName);
        bool bSA = false;
        // Mode entries are matched on the exact device name. bSA becomes true only when the
        // matching entry's szModeType is exactly "SA", compared case-sensitively.
        var model = CCommonInfo.lstDeviceMode.FirstOrDefault(p => p.szModeName == curDevice.szDeviceName);
        if (model != null)
        {
            if (model.szModeType == "SA")
            {
                bSA = true;
            }
            else
            {
                bSA = false;
            }
        }
        // When bcheck is false every setting is resent regardless of whether it changed; when true
        // only differing values are applied and sent.
        if (curDevice.bMute != copyDevice.bMute ||!bcheck)
        {
            // Each step re-checks the ID conflict and returns early, so a conflict stops all
            // remaining settings, leaving earlier ones already applied to the model.
            if (!CheckIDConflictDevice(curDevice.bIDConflict))
            {
                return;
            }
            // The model takes the new value even when the device is offline. An offline speaker
            // therefore shows the loaded setting but receives no command for it.
            curDevice.bMute = copyDevice.bMute;

            if (curDevice.bOnline)
            {
                if (curDevice.bMute)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // Over TCP mute is inverted on the wire: muted sends 0 and unmuted sends
                        // 255 on command 0x01, while polarity and the other switches send 255 for
                        // on.
                        byte[] bData = [0];
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mute, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        // The non-TCP path passes true for muted straight to CreateMuteData, with
                        // no inversion at this call.
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(true));
                    }
                }
                else
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        byte[] bData = [255];
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mute, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(false));
                    }
                }
            }
        }
        // Polarity follows the same steps as mute: conflict check, model update, then a send only
        // if the device is online.
        if (curDevice.bPolarity != copyDevice.bPolarity || !bcheck)
        {
            if (!CheckIDConflictDevice(curDevice.bIDConflict))
            {
                return;
            }
            curDevice.bPolarity = copyDevice.bPolarity;
            if (curDevice.bOnline)
            {
                if (curDevice.bPolarity)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        byte[] bData = [255];
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Polarity, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.POLARITY, DeviceCmdTypeData.CreatePolarityData(true));
                    }
                }
                else
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        byte[] bData = [0];
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Polarity, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.POLARITY, DeviceCmdTypeData.CreatePolarityData(false));
                    }
                }
            }
        }

            // With bcheck true, an unchanged delay skips this block entirely, including the metre
            // and feet recalculation.
            if (curDevice.nDelay != copyDevice.nDelay || !bcheck)
            {
                if (!CheckIDConflictDevice(curDevice.bIDConflict))
                {
                    return;
                }
                curDevice.nDelay = copyDevice.nDelay;
                // Metres and feet are derived from the loaded milliseconds so the three delay
                // displays stay consistent with each other.
                curDevice.nDelayM = MELVILIX.BLSignal.UtilBaseInfo.MillisecondsToMeters(copyDevice.nDelay);
                curDevice.nDelayFeet = MELVILIX.BLSignal.UtilBaseInfo.MillisecondsToFeet(copyDevice.nDelay);
                if (curDevice.bOnline)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // The TCP delay encoding is computed at a 48000 Hz sample rate, unlike the
                        // non-TCP encoding which takes only the delay value.
                        var dataDelay = MELVILIX.BLSignal.UtilBaseInfo.ConvertDisplayTCPDelayCmdData(curDevice.nDelay, 48000);
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.DelayTime, dataDelay, curDevice.szIpAddress);
                    }
                    else
                    {
                        var bdataDelay = MELVILIX.BLSignal.UtilBaseInfo.ConvertDisplayDelayCmdData(curDevice.nDelay);
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.DELAY, bdataDelay);
                    }
                }
            }


            // The slider value is recomputed only when gain is applied, so with bcheck true and an
            // unchanged gain, nGainSlider keeps its current value.
            if (curDevice.nGain != copyDevice.nGain || !bcheck)
            {
                if (!CheckIDConflictDevice(curDevice.bIDConflict))
                {
                    return;
                }
                curDevice.nGain = copyDevice.nGain;
                // Positive gain is doubled for the slider and zero or negative gain is used as is,
                // e.g. gain 3 gives slider 6 and gain -3 gives slider -3.
                if(curDevice.nGain > 0)
                {
                    curDevice.nGainSlider = curDevice.nGain * 2;
                }
                else
                {
                    curDevice.nGainSlider = curDevice.nGain;
                }
                if (curDevice.bOnline)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // The TCP and non-TCP paths encode the same nGain with different
                        // converters, so the byte layout depends on communicationMode.
                        var bData = MELVILIX.BLSignal.UtilBaseInfo.ConvertTCPGainToCmdData(curDevice.nGain);
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Gain, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        var bData = MELVILIX.BLSignal.UtilBaseInfo.ConvertGainToCmdData(curDevice.nGain);
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.GAIN, bData);
                    }

                }
            }
            // AAC value and switch are applied only when the device's mode entry is not of type
            // "SA"; devices with no entry in lstDeviceMode are treated as non-SA.
            if (!bSA)
            {
                // The AAC value and the AAC switch are compared and applied separately. With
                // bcheck true, a saved device that differs only in the switch sends only the
                // switch command.
                if (curDevice.nAAC != copyDevice.nAAC || !bcheck)
                {
                    if (!CheckIDConflictDevice(curDevice.bIDConflict))
                    {
                        return;
                    }
                    curDevice.nAAC = copyDevice.nAAC;
                    if (curDevice.bOnline)
                    {
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // The TCP payload is the single byte (byte)nAAC. Only the low eight
                            // bits are kept, so nAAC is expected to lie between 0 and 255.
                            byte[] bData = [(byte)curDevice.nAAC];
                            CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.AacType, bData, curDevice.szIpAddress);
                        }
                        else
                        {
                            SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.AAC, DeviceCmdTypeData.CreateAacData(curDevice.nAAC));
                        }
                    }
                }

                if (curDevice.bAAC != copyDevice.bAAC || !bcheck)
                {
                    if (!CheckIDConflictDevice(curDevice.bIDConflict))
                    {
                        return;
                    }
                    curDevice.bAAC = copyDevice.bAAC;
                    if (curDevice.bOnline)
                    {

                        // On TCP the AAC switch uses 255 for on and 0 for off, matching the
                        // polarity encoding.
                        if (curDevice.bAAC)
                        {
                            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                            {
                                byte[] bData = [255];
                                CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.AacSwitch, bData, curDevice.szIpAddress);
                            }
                            else
                            {
                                SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.AACSWITCH, DeviceCmdTypeData.CreateAACSwitchData(true));

                            }

                        }
                        else
                        {
                            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                            {
                                byte[] bData = [0];
                                CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.AacSwitch, bData, curDevice.szIpAddress);
                            }
                            else
                            {
                                SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.AACSWITCH, DeviceCmdTypeData.CreateAACSwitchData(false));
                            }

                        }
                    }
                }
            }


            // nMode and nSAMode both go out as bass mode on the same command 0x59, so when both
            // change the SA value is sent last and is the one the device keeps.
            if (curDevice.nMode != copyDevice.nMode || !bcheck)
            {
                if (!CheckIDConflictDevice(curDevice.bIDConflict))
                {
                    return;
                }
                curDevice.nMode = copyDevice.nMode;
                // nMode is cast straight to the BassMode enum, so the stored integer must follow
                // that enum's numbering.
                var _BassMode = (DeviceCmdTypeData.BassMode)curDevice.nMode;
                if (curDevice.bOnline)
                { 
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        byte[] bData = [(byte)curDevice.nMode];
                        CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mode, bData, curDevice.szIpAddress);
                    }
                    else
                    {
                        SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.MODE, DeviceCmdTypeData.CreateBassModeData(_BassMode));
                    }
                }
            }

                // Unlike the AAC settings, the SA bass mode is applied whatever bSA is.
                if (curDevice.nSAMode != copyDevice.nSAMode || !bcheck)
                {
                    if (!CheckIDConflictDevice(curDevice.bIDConflict))
                    {
                        return;
                    }
                    curDevice.nSAMode = copyDevice.nSAMode;
                    var _SABassMode = (DeviceCmdTypeData.BassMode)curDevice.nSAMode;
                    if (curDevice.bOnline)
                    {
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            byte[] bData = [(byte)curDevice.nSAMode];
                            CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mode, bData, curDevice.szIpAddress);
                        }
                        else
                        {
                            SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.MODE, DeviceCmdTypeData.CreateBassModeData(_SABassMode));
                        }

                    }
                }
                // The mode switch is independent of the two bass-mode values. With bcheck true it
                // is sent only when bMode differs.
                if (curDevice.bMode != copyDevice.bMode || !bcheck)
                {
                    if (!CheckIDConflictDevice(curDevice.bIDConflict))
                    {
                        return;
                    }
                    curDevice.bMode = copyDevice.bMode;

                    if (curDevice.bOnline)
                    {
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // On TCP, 255 means on and 0 means off, as for polarity.
                            byte[] bData = curDevice.bMode ? [255] : [0];
                            CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.ModeSwitch, bData, curDevice.szIpAddress);
                        }
                        else
                        {
                            SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.MODESWITCH, DeviceCmdTypeData.CreateModeSwitchData(curDevice.bMode));
                        }



                    }
                }
            // The high-pass filter is always sent from the device's current nHPF; the file's value
            // is not copied and there is no change check.
            if (!CheckIDConflictDevice(curDevice.bIDConflict))
            {
            return;
            }

            if (curDevice.bOnline)
            {
                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                {
                    // Here the TCP HPF goes out as an OUTPUT1 HpfFrequency command. The bulk send
                    // in SendDeviceCommandsSerialAsync uses a SETPARMD SubHPF command instead.
                    byte[] bData = TCPWACommunication.TCPDeviceCmdTypeData.CreateHpfData(curDevice.nHPF);
                    CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.HpfFrequency, bData, curDevice.szIpAddress);

                }
                else
                {
                    SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.HPF, DeviceCmdTypeData.CreateHpfData(curDevice.nHPF));

                }
            }
            if (!CheckIDConflictDevice(curDevice.bIDConflict))
            {
            return;
            }
            // nLPF is copied without a change check. It is resent on every call, even with bcheck
            // true and the same value, unless it is 120.
            curDevice.nLPF = copyDevice.nLPF;
            // An LPF of 120 stops here without sending a low-pass command.
            if (curDevice.nLPF == 120)
            {
            return;
            }

            if (curDevice.bOnline)
            {
                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                {
                    var bData = TCPWACommunication.TCPDeviceCmdTypeData.CreateLpfData(curDevice.nLPF);
                    CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceid, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.LpfFrequency, bData, curDevice.szIpAddress);
                }
                else
                {
                    SendDeviceCommand(nDeviceid, _DeviceType, DeviceCmdType.LPF, DeviceCmdTypeData.CreateLpfData(curDevice.nLPF));
                }
            }
    }
    /// <summary>
    /// Per-model high-pass default; any name not listed, including the SA models, gets 30.
    /// </summary>
    private int InitHPFDefault(string szDeviceName)
    {
        // The names are tested with separate ifs and exact, case-sensitive comparisons. Because
        // the names are distinct, at most one matches. For example, each of the three names mapped
        // to 40 returns 40, and any unlisted or differently cased name returns 30.
        int nDefault = 30;
        if (szDeviceName == "L208A")
        {
            nDefault = 70;
        }
        if (szDeviceName == "L110A")
        {
            nDefault = 40;
        }
        if (szDeviceName == "L112A")
        {
            nDefault = 40;
        }
        if (szDeviceName == "L210A")
        {
            nDefault = 40;
        }
        if (szDeviceName == "L118SA")
        {
            nDefault = 30;
        }
        if (szDeviceName == "L218SA")
        {
            nDefault = 30;
        }
        return nDefault;
    }
    /// <summary>
    /// Runs on the UI thread; the lock covers validation, target selection and the confirm dialog,
    /// while the device work itself is started on a background task and not awaited inside the
    /// lock.
    /// </summary>
    private async void SynLoad(CCommonInfo.ConfigurationEQData configEQData)
    {
        try
        {
            // The lock is a Monitor, and a Monitor cannot be held across an await. For that reason
            // the background load below is started and not awaited inside it.
            lock (lckSynLoad)
            {
                // 验证配置数据
                if (configEQData == null || configEQData.InputBandModels == null)
                {
                    // The format check runs before the confirmation dialog, so a damaged or empty
                    // file is rejected without a question being asked.
                    System.Windows.MessageBox.Show("The imported EQ configuration file has an incorrect format or is damaged！",
                                                 "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 準備目標設備列表
                var lstTargetDevice = new List<DeviceModel>();

                // A group selection targets every device in that group; otherwise only the single
                // selected device is targeted, and an unmatched selection gives an empty list.
                if (mainModel.bGroupSelected)
                {
                    int nGroupID = mainModel.nSelectedGroupID;
                    // An empty group gives an empty target list. The load still opens the loading
                    // window, redraws only the group chart, and ends with the success message,
                    // since no send fails.
                    var lstDevice = CCommonInfo.lstDevices.Where(p => p.nGroupID == nGroupID);
                    if (lstDevice != null)
                    {
                        foreach (var device in lstDevice)
                        {
                            lstTargetDevice.Add(device);
                        }
                    }
                }
                else
                {
                    var targetDevice = CCommonInfo.lstDevices.FirstOrDefault(p =>
                        p.nVirtualID == CCommonInfo.DeviceSelected.nVirtualID);
                    if (targetDevice != null)
                    {
                        lstTargetDevice.Add(targetDevice);
                    }
                }

                // 確認加載操作
                string txconfirm = "The imported EQ settings will overwrite the current settings. Do you want to proceed? ";
                // Declining here leaves every model and device untouched. The target list was
                // already built, but it is simply discarded.
                var confirmWin = new SysConfirmWin("Notification", txconfirm, true, false, false);
                bool? confirmDialogResult = confirmWin.ShowDialog();

                if (confirmDialogResult == true)
                {
                    // 創建加載窗口
                    sysLoading = new SysLoading(true);
                    var cts = new CancellationTokenSource();
                    // Closing the loading window cancels the token, which stops further devices
                    // from being sent and cancels the pending delays. Once the load is over the
                    // source is disposed and there is nothing left to cancel.
                    sysLoading.Closed += (s, args) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };
                    // Show, not ShowDialog, is used so that SynLoad can return and free the UI
                    // thread while the loading window stays open for progress updates.
                    sysLoading.Show();

                    // 在後台線程處理EQ加載
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // LoadDevicesAsync checks the token between devices and passes it to
                            // its own delays. It does not pass the token into
                            // SendDeviceCommandsSerialAsync, so a device whose sequence has begun
                            // finishes it even after a cancel.
                            await LoadDevicesAsync(lstTargetDevice, configEQData, cts.Token);

                        }
                        finally
                        {
                            // The token source is disposed only after the whole load finishes; the
                            // Closed handler ignores a close that comes afterwards.
                            cts.Dispose();
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // This catches only errors raised synchronously above, such as those from building or
            // showing the windows.
            System.Windows.MessageBox.Show($"An error occurred while applying the EQ configuration.：{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// First copies the bands into each device's EQ model, then into the group model, waits for the
    /// chart, and finally sends commands device by device with progress.
    /// </summary>
    private async Task LoadDevicesAsync(List<DeviceModel> lstTargetDevice, CCommonInfo.ConfigurationEQData configEQData, CancellationToken cancellationToken)
    {
        // 為所有設備應用EQ數據
        foreach (var targetDevice in lstTargetDevice)
        {
            // Devices with no EQ model are skipped when the bands are copied. The send loop below
            // also sends nothing to them.
            var targetGroupEQModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == targetDevice);

            if (targetGroupEQModel == null) continue;

            // Existing InputBandModel instances are kept and only their fields are overwritten. A
            // null slot gets a new instance first.
            var copyInputBand = configEQData.InputBandModels;
            if (copyInputBand != null)
            {
                // Indexes the target list by the file's band count, so a file with more bands than
                // the target list throws.
                for (int i = 0; i < copyInputBand.Count; i++)
                {
                    if (targetGroupEQModel.lstInputBand[i] == null)
                    {
                        targetGroupEQModel.lstInputBand[i] = new InputBandModel();
                    }
                    targetGroupEQModel.lstInputBand[i].dFreq = copyInputBand[i].dFreq;
                    targetGroupEQModel.lstInputBand[i].dGain = copyInputBand[i].dGain;
                    targetGroupEQModel.lstInputBand[i].dQ = copyInputBand[i].dQ;
                    targetGroupEQModel.lstInputBand[i].nBandType = copyInputBand[i].nBandType;
                    targetGroupEQModel.lstInputBand[i].nSlpoe = copyInputBand[i].nSlpoe;
                    targetGroupEQModel.lstInputBand[i].bBypass = copyInputBand[i].bBypass;
                }
                // Per-device charts are redrawn only for a single selection; for a group, only the
                // group chart below is redrawn.
                if (!mainModel.bGroupSelected)
                {
                    targetGroupEQModel.EQChartModel.ChangeChartUI(0);
                }
            }
        }
        if (mainModel.bGroupSelected)
        {
            int nGroupID = mainModel.nSelectedGroupID;

            // The group's model is found through the group ID of its DeviceModel, and the first
            // match is used. If none matches, the group chart is not touched.
            var targetGroupEQModel = mainModel.EQGroupMainModels.FirstOrDefault(p => p.DeviceModel.nGroupID == nGroupID);
            if (targetGroupEQModel != null)
            {
                var copyInputBand = configEQData.InputBandModels;
                if (copyInputBand != null)
                {
                    // This is the same field-by-field copy as the per-device loop, applied to the
                    // group's own EQ model.
                    for (int i = 0; i < copyInputBand.Count; i++)
                    {
                        if (targetGroupEQModel.lstInputBand[i] == null)
                        {
                            targetGroupEQModel.lstInputBand[i] = new InputBandModel();
                        }
                        targetGroupEQModel.lstInputBand[i].dFreq = copyInputBand[i].dFreq;
                        targetGroupEQModel.lstInputBand[i].dGain = copyInputBand[i].dGain;
                        targetGroupEQModel.lstInputBand[i].dQ = copyInputBand[i].dQ;
                        targetGroupEQModel.lstInputBand[i].nBandType = copyInputBand[i].nBandType;
                        targetGroupEQModel.lstInputBand[i].nSlpoe = copyInputBand[i].nSlpoe;
                        targetGroupEQModel.lstInputBand[i].bBypass = copyInputBand[i].bBypass;
                    }

                }
                targetGroupEQModel.EQChartModel.ChangeChartUI(0);
            }
            
        }

        // If the loading window is closed during this wait, Task.Delay throws
        // TaskCanceledException and no device receives any command.
        await Task.Delay(CHART_DELAY, cancellationToken);

        // 向每个设备发送命令
        int nDevicetempCount = 0;
        int nFailedCount = 0;
        foreach (var targetDevice in lstTargetDevice)
        {
            // 检查是否被取消
            if (cancellationToken.IsCancellationRequested)
                break;
            // An offline device is skipped; the devices after it are still sent.
            if (!targetDevice.bOnline)
                continue;

            // 更新进度
            Dispatcher.Invoke(() => {
                // Dispatcher.Invoke blocks this background thread until the UI thread has updated
                // the window, so the message and the progress bar always match the device about to
                // be sent.
                sysLoading.ReceiveMessage( $"Loading {targetDevice.szDeviceNameShow} ({nDevicetempCount + 1}/{lstTargetDevice.Count})");
                // Progress is per device, e.g. the 2nd of 4 devices shows 50 percent before its
                // commands are sent.
                double progress = ((nDevicetempCount + 1.0) / lstTargetDevice.Count) * 100;
                sysLoading.UpdateProgress(progress);
            });


            try
            {
                // The model is looked up again by reference. Its lstInputBand now holds the bands
                // copied in the first loop.
                var targetGroupEQModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == targetDevice);
                if (targetGroupEQModel != null)
                {
                    // Devices are sent one at a time. The next device starts only after this
                    // device's whole command sequence has finished.
                    await SendDeviceCommandsSerialAsync(targetDevice, targetGroupEQModel);
                    // The counter advances only on a successful send; a device that throws or has
                    // no EQ model repeats the same index in the next progress message.
                    nDevicetempCount++;
                }

            }
            catch (Exception)
            {
                // A failing device is counted and the loop moves on, so one unreachable speaker
                // does not stop the rest.
                nFailedCount++;
            }
        }
        // 通知进度完成
        Dispatcher.Invoke(() => {
            // The success message is shown unless a device's send failed (after a cancel the
            // window is already closed).
            sysLoading.ReceiveMessage(nFailedCount == 0 ? "The EQ configuration has been successfully imported and applied！"
                : $"The EQ configuration could not be applied to {nFailedCount} device(s).");
        });

        // The final message stays up for WINMESSAGE_DELAY. Closing the window during this wait
        // cancels the delay, and the task ends with TaskCanceledException.
        await Task.Delay(WINMESSAGE_DELAY, cancellationToken);
    }
    /// <summary>
    /// Sends one device's complete parameter set. The EQ bands go first, then AAC, bass mode, mode
    /// switch, delay, gain, mute, polarity and filter values, all read from targetDevice's current
    /// model. The TCP path also sends a data master offset of 0, an HPF value and a save command.
    /// The non-TCP path sends LPF but no HPF.
    /// </summary>
    private async Task SendDeviceCommandsSerialAsync(DeviceModel targetDevice, EQMainModel targetGroupEQModel)
    {
        // Filter data is converted into the shared _filtersBuffer and sent from it, so two of
        // these running at once would mix each other's bands.
        await Task.Run(async () =>
        {
            // 临时数据转换
            await ConvertFiltersToTcpData(targetGroupEQModel.lstInputBand);
            // ConvertFiltersToTcpData is awaited so that _filtersBuffer is fully built before the
            // filter block below reads it.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // The filter block goes first, then the remaining parameters, each followed by a 5
                // ms pause so the speaker is not sent commands back to back.
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice, TCPWACommunication.PacketType.OUTPUT1, 0xC0, _filtersBuffer.ToArray());
                await Task.Delay(5);
                // data master评议
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice, TCPWACommunication.PacketType.OUTPUT1, TCPWACommunication.TCPDeviceCmdType.DataMasterOffset, TCPWACommunication.TCPDeviceCmdTypeData.CreateDataMasterData(0));
                await Task.Delay(5);

                // The first sends pass the DeviceModel itself. From the bass mode onward, the
                // overload taking nDeviceID and szIpAddress is used instead.
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.AacType, [(byte)targetDevice.nAAC]);
                await Task.Delay(5);
                byte[] bAacSwitchData = targetDevice.bAAC ? [255] : [0];
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.AacSwitch, bAacSwitchData);
                await Task.Delay(5);


                byte[] bData = [(byte)targetDevice.nMode];
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mode, bData, targetDevice.szIpAddress);
                await Task.Delay(5);

                byte[] bModeSwitchData = [targetDevice.bMode ? (byte)255 : (byte)0];
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.ModeSwitch, bModeSwitchData, targetDevice.szIpAddress);
                await Task.Delay(5);

                // Delay uses the same 48000 Hz TCP encoding as the single-setting path.
                byte[] bDelayData = MELVILIX.BLSignal.UtilBaseInfo.ConvertDisplayTCPDelayCmdData(targetDevice.nDelay, 48000);
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.DelayTime, bDelayData, targetDevice.szIpAddress);
                await Task.Delay(5);

                byte[] bGainData = MELVILIX.BLSignal.UtilBaseInfo.ConvertTCPGainToCmdData(targetDevice.nGain);
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Gain, bGainData, targetDevice.szIpAddress);
                await Task.Delay(5);

                // Mute is inverted on the wire here too: muted sends 0 and unmuted sends 255.
                byte[] bMuteData = [targetDevice.bMute ? (byte)0 : (byte)255];
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mute, bMuteData, targetDevice.szIpAddress);
                await Task.Delay(5);

                byte[] bPolarityData = [targetDevice.bPolarity ? (byte)255 : (byte)0];
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Polarity, bPolarityData, targetDevice.szIpAddress);
                await Task.Delay(5);

                var datahpfacc = TCPWACommunication.TCPDeviceCmdTypeData.CreateHpfData(targetDevice.nHPF);
                // HPF and LPF go out as SETPARMD sub-commands, not as OUTPUT1 frequency commands.
                await CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.SETPARMD, TCPWACommunication.TCPDeviceCmdType.SubHPF, datahpfacc, targetDevice.szIpAddress);
                await Task.Delay(5);

                // Unlike UpdateDeviceCommandFromFileLoad, this path sends the LPF even when nLPF
                // is 120.
                var datalpfacc = TCPWACommunication.TCPDeviceCmdTypeData.CreateLpfData(targetDevice.nLPF);
                // The LPF and save commands are not awaited, so the save may be issued before the
                // LPF send completes.
                CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.SETPARMD, TCPWACommunication.TCPDeviceCmdType.SubLPF, datalpfacc, targetDevice.szIpAddress);
                // This pause still spaces the LPF and save commands apart in the order they are
                // issued.
                await Task.Delay(5);

                // 存储数据命令
                CCommonInfo.TcpShortManager.SendDeviceCommand(targetDevice.nDeviceID, TCPWACommunication.PacketType.CMDPARMD, TCPWACommunication.TCPDeviceCmdType.SubSaveSOM2);
                // bPrepareFlash is set as soon as the save command has been issued, without
                // waiting for the send to complete.
                targetDevice.bPrepareFlash = true;

            }
            else
            {
                // 临时数据转换
                await ConvertFiltersToHidData(targetGroupEQModel.lstInputBand);
                // 参数设置命令
                // A frame carries 32 data bytes: the index of a first band, then up to three 9-byte band records.
                for (int nFirst = 0; nFirst < _filtersBuffer.Count / 9; nFirst += 3)
                    await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.SetEQ, _filtersBuffer.Skip(nFirst * 9).Take(27).Prepend((byte)nFirst).ToArray(), true);
                // Before this, the loop above sends every full band record. With 10 bands (90
                // buffer bytes), frames start at bands 0, 3, 6 and 9, and the last frame carries
                // only band 9's 9 bytes after its index byte. Bytes beyond a whole multiple of 9
                // are not sent. The device type is parsed from szDeviceName again for each
                // command.
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.AAC, DeviceCmdTypeData.CreateAacData(targetDevice.nAAC));
                // The AAC switch goes out as AACSWITCH, as on the single-setting path.
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.AACSWITCH, DeviceCmdTypeData.CreateAACSwitchData(targetDevice.bAAC));


                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.MODE, DeviceCmdTypeData.CreateBassModeData((DeviceCmdTypeData.BassMode)targetDevice.nMode));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.MODESWITCH, DeviceCmdTypeData.CreateModeSwitchData(targetDevice.bMode));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.DELAY, MELVILIX.BLSignal.UtilBaseInfo.ConvertDisplayDelayCmdData(targetDevice.nDelay));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.GAIN, MELVILIX.BLSignal.UtilBaseInfo.ConvertGainToCmdData(targetDevice.nGain));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(targetDevice.bMute));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.POLARITY, DeviceCmdTypeData.CreatePolarityData(targetDevice.bPolarity));
                await SendDeviceCommand(targetDevice.nDeviceID, (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName), DeviceCmdType.LPF, DeviceCmdTypeData.CreateLpfData(targetDevice.nLPF));

                // A single 5 ms pause follows the whole non-TCP sequence, unlike the TCP path,
                // which pauses after each command.
                await Task.Delay(5);
            }
        });

    }
    #endregion
    /// <summary>
    /// Appends nDeviceNum controls built by CreateDraggableDevice to container. When nDeviceNum is
    /// 0 or less, nothing is added. Which CreateDraggableDevice overload is used depends on
    /// bopenload and on which optional IDs are given.
    /// </summary>
    private void AddDeviceToExpander(StackPanel container, int nGroupID, string szDeviceName, int nDeviceNum, bool bNew,
        int? nDeviceOnlineID = null, bool? bopenload = null, int? nOpenLoadVirtualID = null)
    {
        // Adds nDeviceNum controls; when bopenload is true but nOpenLoadVirtualID is null, device
        // stays null and a null child is added.
        for (int i = 0; i < nDeviceNum; i++)
        {
            ucDevice device = null;
            // bopenload == true is false both for null and for false, so a null bopenload takes
            // the else branch.
            if (bopenload == true)
            {
                if (nOpenLoadVirtualID != null)
                {
                    // The same nDeviceOnlineID and nOpenLoadVirtualID are passed on every pass.
                    // For example, nDeviceNum 3 builds three controls with the same IDs.
                    device = CreateDraggableDevice(nGroupID, szDeviceName, bNew, nDeviceOnlineID, bopenload, nOpenLoadVirtualID);

                }
            }
            else
            {
                if (nDeviceOnlineID != null)
                {
                    device = CreateDraggableDevice(nGroupID, szDeviceName, bNew, nDeviceOnlineID);

                }
                else
                {
                    device = CreateDraggableDevice(nGroupID, szDeviceName, bNew);

                }

            }
            container.Children.Add(device);
        }
    }
    /// <summary>
    /// Returns 0 for an empty list, so a new device numbered max+1 starts at 1.
    /// </summary>
    private int GetMaxVirtualID()
    {
        // The count check is needed because Enumerable.Max throws InvalidOperationException on an
        // empty sequence.
        if (CCommonInfo.lstDevices.Count == 0)
        {
            return 0;
        }
        // 找到nVirtualID的最大值
        return CCommonInfo.lstDevices.Max(d => d.nVirtualID);
    }
}
