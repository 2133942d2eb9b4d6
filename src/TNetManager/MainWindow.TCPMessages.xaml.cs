/*
 * Turns status replies from amplifier devices into model state, and pushes EQ settings from the
 * models back out to the devices. The two message handlers find the DeviceModel by the message's
 * device ID. For command type 19 they read a selector byte, a command byte and a payload length,
 * then write the decoded values into the device's DeviceStateModel and its own bound properties,
 * or into the band list of the matching EQMainModel. In the other direction, OpenDeviceEQ and
 * DeviceGroupInsertCmd walk a model's bands and either collect one TCP command per band setting
 * into a single batch or send each band over the serial path, depending on
 * CCommonInfo.communicationMode. The menu handlers resolve the device behind a context-menu click
 * and hand it to these senders or to tile removal, while RemoveDevice detaches a tile's mouse,
 * drag and drop handlers and its context menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MELVILIX.BLService;
using MELVILIX.BLSignal;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using MELVILIX.UIDevice;

namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 设备消息处理异步方法-BMA2
        /// </summary>
        /// <param name="deviceMessage"></param>
        /// <returns></returns>
        private async Task ProcessDeviceMessageBMA2AsyncTest(TCPCommMessage deviceMessage)
        {
            // Decodes the same selectors, commands and formulas as ProcessDeviceMessageBMA2Async
            // below. It differs only in declaring the three header bytes and the payload buffer
            // before the switch, with placeholder values. It has no await, so it runs to
            // completion on the calling thread and returns an already completed task. Any
            // exception is caught and dropped, for example an index error from a data array
            // shorter than three bytes, so that message leaves the models partly or wholly
            // unchanged.
            try
            {
                // 获取设备实例
                int nCurDeviceID = deviceMessage.DeviceId;
                // Messages for a device ID that has no entry in CCommonInfo.lstDevices are ignored
                // without touching any model.
                DeviceModel curDevice = CCommonInfo.lstDevices.FirstOrDefault(m => m.nDeviceID == nCurDeviceID);
                if (curDevice == null)
                    return;

                // The EQ model is matched against the DeviceModel instance just found. Only the EQ
                // band cases and the master switch case read it.
                EQMainModel curEQDevice = mainModel.EQMainModels
                        .FirstOrDefault(p => p.DeviceModel == curDevice);
                byte nCmdType1 = 0;
                byte nCmdType2 = 0;
                byte nCmdType3 = 0;

                // In case 19 this buffer is replaced by the extracted payload before anything
                // reads it; other command types never read it.
                byte[] nCmdData=new byte[1];

                byte[] data = deviceMessage.Data;

                // Only command type 19 is decoded; any other CmdType passes through this switch
                // with no change.
                switch (deviceMessage.CmdType)
                {
                    // In a type 19 message, data[0] selects the command group, data[1] the command
                    // within that group, and data[2] the payload length that ExtractDataByLength
                    // uses to cut out the payload.
                    case 19:
                        // 添加指令V2版本
                        nCmdType1 = data[0];
                        nCmdType2 = data[1];
                        nCmdType3 = data[2];

                        nCmdData = ExtractDataByLength(data, nCmdType3);
                        // Selector 177 maps data[1] onto OutputCmdType and selector 131 onto
                        // SystemCmdType; any other selector is ignored.
                        if (177== nCmdType1)
                        {
                            switch ((OutputCmdType)nCmdType2)
                            {
                                case OutputCmdType.Mute:
                                    // A mute payload of 0 sets muted and any other byte clears it.
                                    // Here and in most cases below, both the state model and the
                                    // device's own property are written, so the two stay in step.
                                    if(1== nCmdType3)
                                    {  
                                        curDevice.DeviceStateModel.bMute = nCmdData[0] == 0;
                                        curDevice.bMute = nCmdData[0] == 0;
                                    }
                                    break;
                                case OutputCmdType.Gain:
                                    if (2 == nCmdType3)
                                    {
                                        // Bytes 0x04, 0x4C give 1100 / 10 - 100 = 10 dB. Because
                                        // of integer division, 0x04, 0x55 (1109) also gives 10,
                                        // since the tenths are dropped.
                                        int dgain = (((nCmdData[0] << 8) | nCmdData[1])/10)- 100;
                                        curDevice.DeviceStateModel.nGain = dgain;
                                        curDevice.nGain = dgain;
                                        // Positive gains are doubled for the slider, while zero
                                        // and negative gains pass through unchanged: 10 dB gives
                                        // 20, and -20 dB gives -20.
                                        if (curDevice.nGain > 0)
                                        {
                                            curDevice.nGainSlider = curDevice.nGain * 2;
                                        }
                                        else
                                        {
                                            curDevice.nGainSlider = curDevice.nGain;
                                        }
                                    }
                                    break;
                                case OutputCmdType.HpfFrequency:
                                    // The high-pass value is a big-endian 16-bit number stored
                                    // without scaling; for example, 0x00, 0x50 gives 80.
                                    int nHPF = (nCmdData[0] << 8) | nCmdData[1];
                                    curDevice.DeviceStateModel.nHPF = nHPF;
                                    curDevice.nHPF = nHPF;
                                    break;
                                case OutputCmdType.LpfFrequency:
                                    int nLPF = (nCmdData[0] << 8) | nCmdData[1];
                                    curDevice.DeviceStateModel.nLPF = nLPF;
                                    curDevice.nLPF = nLPF;
                                    break;
                                case OutputCmdType.EqBand1State:
                                case OutputCmdType.EqBand2State:
                                case OutputCmdType.EqBand3State:
                                case OutputCmdType.EqBand4State:
                                case OutputCmdType.EqBand5State:
                                case OutputCmdType.EqBand6State:
                                case OutputCmdType.EqBand7State:
                                case OutputCmdType.EqBand8State:
                                    // GetEqBandIndex turns the band's command code into the
                                    // position in lstInputBand that is written.
                                    if (1 == nCmdType3)
                                    {// 设置端EQ旁通
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // 0xFF clears bBypass, and every other value, including
                                        // 0x00, marks the band bypassed.
                                        curEQDevice.lstInputBand[eqIndex].bBypass = nCmdData[0] == 0xFF ? false : true;
                                    }
                                    break;
                                case OutputCmdType.EqBand1FilterType:
                                case OutputCmdType.EqBand2FilterType:
                                case OutputCmdType.EqBand3FilterType:
                                case OutputCmdType.EqBand4FilterType:
                                case OutputCmdType.EqBand5FilterType:
                                case OutputCmdType.EqBand6FilterType:
                                case OutputCmdType.EqBand7FilterType:
                                case OutputCmdType.EqBand8FilterType:
                                    if (1 == nCmdType3)
                                    {
                                        // 设置端eq类型
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        curEQDevice.lstInputBand[eqIndex].nBandType = TCPDeviceCmdTypeData.ConvertFromProtocolEqType(nCmdData[0]);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Frequency:
                                case OutputCmdType.EqBand2Frequency:
                                case OutputCmdType.EqBand3Frequency:
                                case OutputCmdType.EqBand4Frequency:
                                case OutputCmdType.EqBand5Frequency:
                                case OutputCmdType.EqBand6Frequency:
                                case OutputCmdType.EqBand7Frequency:
                                case OutputCmdType.EqBand8Frequency:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // Swapping the two payload bytes before
                                        // BitConverter.ToUInt16 reads them big-endian on a
                                        // little-endian machine, so 0x03, 0xE8 gives 1000. dX is
                                        // then recomputed from the new frequency so that the
                                        // plotted point follows it.
                                        curEQDevice.lstInputBand[eqIndex].dFreq =BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        curEQDevice.lstInputBand[eqIndex].dX = UtilBaseInfo.FrequencyToX(curEQDevice.lstInputBand[eqIndex].dFreq);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Q:
                                case OutputCmdType.EqBand2Q:
                                case OutputCmdType.EqBand3Q:
                                case OutputCmdType.EqBand4Q:
                                case OutputCmdType.EqBand5Q:
                                case OutputCmdType.EqBand6Q:
                                case OutputCmdType.EqBand7Q:
                                case OutputCmdType.EqBand8Q:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        ushort qOrigin = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Q is carried in hundredths, so raw 141 gives 1.41.
                                        curEQDevice.lstInputBand[eqIndex].dQ = qOrigin / 100.0;
                                    }
                                    break;
                                case OutputCmdType.EqBand1Slope:
                                case OutputCmdType.EqBand2Slope:
                                case OutputCmdType.EqBand3Slope:
                                case OutputCmdType.EqBand4Slope:
                                case OutputCmdType.EqBand5Slope:
                                case OutputCmdType.EqBand6Slope:
                                case OutputCmdType.EqBand7Slope:
                                case OutputCmdType.EqBand8Slope:
                                    if (1 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // The slope byte is converted from its protocol value
                                        // before it is stored, not kept raw.
                                        curEQDevice.lstInputBand[eqIndex].nSlpoe = DeviceCmdTypeData.ConvertFromProtocolEqSlope(nCmdData[0]);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Boost:
                                case OutputCmdType.EqBand2Boost:
                                case OutputCmdType.EqBand3Boost:
                                case OutputCmdType.EqBand4Boost:
                                case OutputCmdType.EqBand5Boost:
                                case OutputCmdType.EqBand6Boost:
                                case OutputCmdType.EqBand7Boost:
                                case OutputCmdType.EqBand8Boost:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        ushort gainOrigin = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Boost is (dB + 100) * 10, divided in floating point so
                                        // the tenths survive, unlike the channel gain above. For
                                        // example, raw 1015 gives 101.5 - 100 = 1.5 dB. dY is
                                        // refreshed afterwards from that gain.
                                        curEQDevice.lstInputBand[eqIndex].dGain = (gainOrigin / 10.0) - 100;
                                        curEQDevice.lstInputBand[eqIndex].dY = UtilBaseInfo.GainToY(curEQDevice.lstInputBand[eqIndex].dGain);
                                    }
                                    break;
                                case OutputCmdType.EqAllSwitch:
                                    if (1 == nCmdType3)
                                    {// 设置EQ总开关
                                        // Only 0xFF enables the master EQ. The state model is
                                        // written first because bEQ is copied from it two lines
                                        // below.
                                        curDevice.DeviceStateModel.bEQEnabled = nCmdData[0] == 0xFF ? true : false;
                                        // curDevice cannot be null here because of the early
                                        // return, so this takes the lookup branch and finds the
                                        // same EQ model as the first lookup.
                                        curEQDevice = curDevice != null
                                         ? mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == curDevice)
                                         : null;
                                        curEQDevice.bEQ = curDevice.DeviceStateModel.bEQEnabled;
                                    }
                                    break;
                                case OutputCmdType.DelayTime:
                                    if (2 == nCmdType3)
                                    {
                                           // The two payload bytes form a big-endian raw delay
                                           // that ConvertDelayToMs turns into milliseconds; the
                                           // metre and feet values are then computed from that
                                           // millisecond value.
                                           double dDelay=UtilBaseInfo.ConvertDelayToMs((nCmdData[0]<<8)|nCmdData[1]);
                                         curDevice.DeviceStateModel.nDelay = dDelay;
                                         curDevice.nDelay = dDelay;
                                         curDevice.nDelayM = UtilBaseInfo.MillisecondsToMeters(curDevice.nDelay);
                                         curDevice.nDelayFeet = UtilBaseInfo.MillisecondsToFeet(curDevice.nDelay);
                                    }
                                    break;
                                case OutputCmdType.Polarity:
                                    
                                    if (1 == nCmdType3)
                                    {
                                        // Only 0xFF sets polarity and any other byte clears it.
                                        // The mode switch and AAC switch below follow the same
                                        // 0xFF-only rule.
                                        curDevice.DeviceStateModel.bPolarity= nCmdData[0] == 0xFF ? true : false;
                                        curDevice.bPolarity = nCmdData[0]== 0xFF ? true : false;
                                    }

                                    break;
                                case OutputCmdType.ModeSwitch:
                                    if (1 == nCmdType3)
                                    {
                                        curDevice.DeviceStateModel.bModeEnabled = nCmdData[0] == 0xFF ? true : false;
                                        curDevice.bMode= nCmdData[0] == 0xFF ? true : false;
                                    }
                                    break;
                                case OutputCmdType.Mode:
                                    if (1 == nCmdType3)
                                    {
                                        // The single mode byte is stored raw in three places: the
                                        // state model, nMode and nSAMode.
                                        curDevice.DeviceStateModel.nMode = nCmdData[0];
                                        curDevice.nMode = nCmdData[0];
                                        curDevice.nSAMode = nCmdData[0];
                                    }
                                    break;
                                case OutputCmdType.AacSwitch:
                                    if (1 == nCmdType3)
                                    {
                                        curDevice.DeviceStateModel.bAACEnabled = nCmdData[0] == 0xFF ? true : false;
                                        curDevice.bAAC =  nCmdData[0] == 0xFF ? true : false;
                                    }
                                    break;
                                 case OutputCmdType.AacType:
                                        if (1 == nCmdType3)
                                        {
                                            curDevice.DeviceStateModel.nAAC = nCmdData[0];
                                            curDevice.nAAC = nCmdData[0];
                                        }
                                    break;
                            }
                        }
                        else if (131== nCmdType1)
                        {
                            switch ((SystemCmdType)nCmdType2)
                            {
                                case SystemCmdType.DeviceAcVoltage:
                                    if (2 == nCmdType3)
                                    {
                                        // AC voltage is stored as the raw big-endian 16-bit value;
                                        // for example, 0x00, 0xE6 gives 230.
                                        curDevice.DeviceStateModel.nAC = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                    }
                                    break;
                                case SystemCmdType.AmplifierTemperature:
                                    if (2 == nCmdType3)
                                    {
                                        ushort rawValue = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Temperature is sent in tenths with an offset of 55: raw
                                        // 800 gives 80.0 - 55.0 = 25.0, and raw 0 gives -55.0.
                                        curDevice.DeviceStateModel.nTemperature =(float)(rawValue / 10.0 - 55.0);
                                    }
                                    break;
                                case SystemCmdType.PanelPlacementAngle:
                                    if (1 == nCmdType3)
                                    {
                                        // The angle byte is offset by 90, so 90 reads as 0, 0 as
                                        // -90 and 255 as 165.
                                        curDevice.DeviceStateModel.nTilt = nCmdData[0] - 90;
                                    }
                                    break;
                                case SystemCmdType.FanSpeed:
                                    if (2 == nCmdType3)
                                    {
                                        curDevice.DeviceStateModel.nFan = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                    }
                                    break;
                            }
                        }
                        break;
                }
               
            }
            catch (Exception ex)
            {
                // 错误处理
            }
        }
        /// <summary>
        /// 设备消息处理异步方法
        /// </summary>
        /// <param name="deviceMessage"></param>
        /// <returns></returns>
        private async Task ProcessDeviceMessageBMA2Async(TCPCommMessage deviceMessage)
        {
            // Applies one device status message to the models. The header bytes and payload are
            // declared inside case 19, so they exist only for that command type. There is no
            // await, so the work finishes before the returned task is handed back. A thrown
            // exception ends processing of the message at that point and is discarded.
            try
            {
                // 获取设备实例
                int nCurDeviceID = deviceMessage.DeviceId;
                // A device ID with no entry in CCommonInfo.lstDevices makes the whole message a
                // no-op.
                DeviceModel curDevice = CCommonInfo.lstDevices.FirstOrDefault(m => m.nDeviceID == nCurDeviceID);
                if (curDevice == null)
                    return;

                // Looked up once before decoding; only the band cases and the master switch case
                // use this model.
                EQMainModel curEQDevice = mainModel.EQMainModels
                        .FirstOrDefault(p => p.DeviceModel == curDevice);


                byte[] data = deviceMessage.Data;

                // CmdType 19 is the only message type handled; any other type leaves every model
                // untouched.
                switch (deviceMessage.CmdType)
                {
                    case 19:
                        // 添加指令V2版本
                        byte nCmdType1 = data[0];
                        byte nCmdType2 = data[1];
                        byte nCmdType3 = data[2];

                        // The length byte both sizes the extraction and gates most cases below.
                        // Those cases update nothing unless the length matches the width they
                        // expect: one byte for switches, types and modes, and two for 16-bit
                        // values.
                        byte[] nCmdData = ExtractDataByLength(data, nCmdType3);
                        // Selector 177 decodes data[1] as an OutputCmdType, 131 as a
                        // SystemCmdType, and any other selector is dropped. A command code that
                        // matches no case within its group also changes nothing.
                        if (177 == nCmdType1)
                        {
                            switch ((OutputCmdType)nCmdType2)
                            {
                                case OutputCmdType.Mute:
                                    if (1 == nCmdType3)
                                    {
                                        // The sense is inverted: payload 0x00 means muted, so 0x01
                                        // or 0xFF unmutes.
                                        curDevice.DeviceStateModel.bMute = nCmdData[0] == 0;
                                        curDevice.bMute = nCmdData[0] == 0;
                                    }
                                    break;
                                case OutputCmdType.Gain:
                                    if (2 == nCmdType3)
                                    {
                                        // The gain is sent as (dB + 100) * 10. The big-endian
                                        // 16-bit value is divided by 10 with integer division, so
                                        // the fraction is dropped before the offset of 100 is
                                        // subtracted. For example, bytes 0x03, 0xE9 give
                                        // 1001 / 10 - 100 = 0 dB.
                                        int dgain = (((nCmdData[0] << 8) | nCmdData[1]) / 10) - 100;
                                        curDevice.DeviceStateModel.nGain = dgain;
                                        curDevice.nGain = dgain;
                                        // The slider scale is steeper above zero: 6 dB sets the
                                        // slider to 12, while -30 dB sets it to -30.
                                        if (curDevice.nGain > 0)
                                        {
                                            curDevice.nGainSlider = curDevice.nGain * 2;
                                        }
                                        else
                                        {
                                            curDevice.nGainSlider = curDevice.nGain;
                                        }
                                    }
                                    break;
                                case OutputCmdType.HpfFrequency:
                                    // Read big-endian and stored unscaled in both places; for
                                    // example, 0x4E, 0x20 gives 20000. The low-pass case below
                                    // uses the same layout.
                                    int nHPF = (nCmdData[0] << 8) | nCmdData[1];
                                    curDevice.DeviceStateModel.nHPF = nHPF;
                                    curDevice.nHPF = nHPF;
                                    break;
                                case OutputCmdType.LpfFrequency:
                                    int nLPF = (nCmdData[0] << 8) | nCmdData[1];
                                    curDevice.DeviceStateModel.nLPF = nLPF;
                                    curDevice.nLPF = nLPF;
                                    break;
                                case OutputCmdType.EqBand1State:
                                case OutputCmdType.EqBand2State:
                                case OutputCmdType.EqBand3State:
                                case OutputCmdType.EqBand4State:
                                case OutputCmdType.EqBand5State:
                                case OutputCmdType.EqBand6State:
                                case OutputCmdType.EqBand7State:
                                case OutputCmdType.EqBand8State:
                                    if (1 == nCmdType3)
                                    {// 设置端EQ旁通
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // The logic is inverted compared with the switches further
                                        // down: 0xFF clears bBypass, and anything else sets it.
                                        curEQDevice.lstInputBand[eqIndex].bBypass = nCmdData[0] == 0xFF ? false : true;
                                    }
                                    break;
                                case OutputCmdType.EqBand1FilterType:
                                case OutputCmdType.EqBand2FilterType:
                                case OutputCmdType.EqBand3FilterType:
                                case OutputCmdType.EqBand4FilterType:
                                case OutputCmdType.EqBand5FilterType:
                                case OutputCmdType.EqBand6FilterType:
                                case OutputCmdType.EqBand7FilterType:
                                case OutputCmdType.EqBand8FilterType:
                                    if (1 == nCmdType3)
                                    {
                                        // 设置端eq类型
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // The protocol's filter-type byte is mapped to the model's
                                        // band type through the converter rather than stored raw.
                                        curEQDevice.lstInputBand[eqIndex].nBandType = TCPDeviceCmdTypeData.ConvertFromProtocolEqType(nCmdData[0]);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Frequency:
                                case OutputCmdType.EqBand2Frequency:
                                case OutputCmdType.EqBand3Frequency:
                                case OutputCmdType.EqBand4Frequency:
                                case OutputCmdType.EqBand5Frequency:
                                case OutputCmdType.EqBand6Frequency:
                                case OutputCmdType.EqBand7Frequency:
                                case OutputCmdType.EqBand8Frequency:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // For example, 0x00, 0x64 gives 100 Hz. dX is derived from
                                        // dFreq, so it has to be computed after dFreq is assigned.
                                        curEQDevice.lstInputBand[eqIndex].dFreq = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        curEQDevice.lstInputBand[eqIndex].dX = UtilBaseInfo.FrequencyToX(curEQDevice.lstInputBand[eqIndex].dFreq);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Q:
                                case OutputCmdType.EqBand2Q:
                                case OutputCmdType.EqBand3Q:
                                case OutputCmdType.EqBand4Q:
                                case OutputCmdType.EqBand5Q:
                                case OutputCmdType.EqBand6Q:
                                case OutputCmdType.EqBand7Q:
                                case OutputCmdType.EqBand8Q:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        ushort qOrigin = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Raw 70 gives a Q of 0.7. The raw value is unsigned, so
                                        // the Q set here is never negative.
                                        curEQDevice.lstInputBand[eqIndex].dQ = qOrigin / 100.0;
                                    }
                                    break;
                                case OutputCmdType.EqBand1Slope:
                                case OutputCmdType.EqBand2Slope:
                                case OutputCmdType.EqBand3Slope:
                                case OutputCmdType.EqBand4Slope:
                                case OutputCmdType.EqBand5Slope:
                                case OutputCmdType.EqBand6Slope:
                                case OutputCmdType.EqBand7Slope:
                                case OutputCmdType.EqBand8Slope:
                                    if (1 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        // The slope byte goes through DeviceCmdTypeData's
                                        // converter, while the filter type above goes through
                                        // TCPDeviceCmdTypeData's.
                                        curEQDevice.lstInputBand[eqIndex].nSlpoe = DeviceCmdTypeData.ConvertFromProtocolEqSlope(nCmdData[0]);
                                    }
                                    break;
                                case OutputCmdType.EqBand1Boost:
                                case OutputCmdType.EqBand2Boost:
                                case OutputCmdType.EqBand3Boost:
                                case OutputCmdType.EqBand4Boost:
                                case OutputCmdType.EqBand5Boost:
                                case OutputCmdType.EqBand6Boost:
                                case OutputCmdType.EqBand7Boost:
                                case OutputCmdType.EqBand8Boost:
                                    if (2 == nCmdType3)
                                    {
                                        int eqIndex = GetEqBandIndex((OutputCmdType)nCmdType2);
                                        ushort gainOrigin = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Raw 0 gives -100 dB and raw 1000 gives 0 dB. dY is
                                        // derived from dGain, so these two lines must stay in this
                                        // order.
                                        curEQDevice.lstInputBand[eqIndex].dGain = (gainOrigin / 10.0) - 100;
                                        curEQDevice.lstInputBand[eqIndex].dY = UtilBaseInfo.GainToY(curEQDevice.lstInputBand[eqIndex].dGain);
                                    }
                                    break;
                                case OutputCmdType.EqAllSwitch:
                                    if (1 == nCmdType3)
                                    {// 设置EQ总开关
                                        // 0xFF turns the master EQ on and every other byte turns
                                        // it off; bEQ on the EQ model is then copied from this
                                        // state value.
                                        curDevice.DeviceStateModel.bEQEnabled = nCmdData[0] == 0xFF ? true : false;
                                        curEQDevice = curDevice != null
                                         ? mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == curDevice)
                                         : null;
                                        curEQDevice.bEQ = curDevice.DeviceStateModel.bEQEnabled;
                                    }
                                    break;
                                case OutputCmdType.DelayTime:
                                    if (2 == nCmdType3)
                                    {
                                        // For example, payload 0x01, 0x00 forms raw 256, which is
                                        // passed to ConvertDelayToMs.
                                        double dDelay = UtilBaseInfo.ConvertDelayToMs((nCmdData[0] << 8) | nCmdData[1]);
                                        // nDelay must be assigned before the metre and feet
                                        // values, because both are derived from curDevice.nDelay
                                        // rather than from dDelay.
                                        curDevice.DeviceStateModel.nDelay = dDelay;
                                        curDevice.nDelay = dDelay;
                                        curDevice.nDelayM = UtilBaseInfo.MillisecondsToMeters(curDevice.nDelay);
                                        curDevice.nDelayFeet = UtilBaseInfo.MillisecondsToFeet(curDevice.nDelay);
                                    }
                                    break;
                                case OutputCmdType.Polarity:

                                    if (1 == nCmdType3)
                                    {
                                        // 0xFF sets bPolarity and any other byte clears it, in
                                        // both the state model and the device.
                                        curDevice.DeviceStateModel.bPolarity = nCmdData[0] == 0xFF ? true : false;
                                        curDevice.bPolarity = nCmdData[0] == 0xFF ? true : false;
                                    }

                                    break;
                                case OutputCmdType.ModeSwitch:
                                    if (1 == nCmdType3)
                                    {
                                        curDevice.DeviceStateModel.bModeEnabled = nCmdData[0] == 0xFF ? true : false;
                                        // bModeEnabled and bMode always take the same value from
                                        // the one byte.
                                        curDevice.bMode = nCmdData[0] == 0xFF ? true : false;
                                    }
                                    break;
                                case OutputCmdType.Mode:
                                    if (1 == nCmdType3)
                                    {
                                        // The mode byte is kept unconverted in three fields, so
                                        // any reader of nMode, nSAMode or the state model sees the
                                        // same number.
                                        curDevice.DeviceStateModel.nMode = nCmdData[0];
                                        curDevice.nMode = nCmdData[0];
                                        curDevice.nSAMode = nCmdData[0];
                                    }
                                    break;
                                case OutputCmdType.AacSwitch:
                                    if (1 == nCmdType3)
                                    {
                                        // The AAC switch follows the 0xFF-only rule, while AacType
                                        // below stores its byte as it is.
                                        curDevice.DeviceStateModel.bAACEnabled = nCmdData[0] == 0xFF ? true : false;
                                        curDevice.bAAC = nCmdData[0] == 0xFF ? true : false;
                                    }
                                    break;
                                case OutputCmdType.AacType:
                                    if (1 == nCmdType3)
                                    {
                                        curDevice.DeviceStateModel.nAAC = nCmdData[0];
                                        curDevice.nAAC = nCmdData[0];
                                    }
                                    break;
                            }
                        }
                        else if (131 == nCmdType1)
                        {
                            switch ((SystemCmdType)nCmdType2)
                            {
                                case SystemCmdType.DeviceAcVoltage:
                                    if (2 == nCmdType3)
                                    {
                                        // The raw big-endian value is stored unscaled; for
                                        // example, 0x00, 0xDC gives 220.
                                        curDevice.DeviceStateModel.nAC = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                    }
                                    break;
                                case SystemCmdType.AmplifierTemperature:
                                    if (2 == nCmdType3)
                                    {
                                        ushort rawValue = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                        // Raw 350 gives 35.0 - 55.0 = -20.0, and the result is
                                        // narrowed to float.
                                        curDevice.DeviceStateModel.nTemperature = (float)(rawValue / 10.0 - 55.0);
                                    }
                                    break;
                                case SystemCmdType.PanelPlacementAngle:
                                    if (1 == nCmdType3)
                                    {
                                        // The byte is unsigned, so tilt ranges from -90 to 165;
                                        // for example, 120 gives 30.
                                        curDevice.DeviceStateModel.nTilt = nCmdData[0] - 90;
                                    }
                                    break;
                                case SystemCmdType.FanSpeed:
                                    if (2 == nCmdType3)
                                    {
                                        // Stored as the raw 16-bit value; for example, 0x0B, 0xB8
                                        // gives 3000.
                                        curDevice.DeviceStateModel.nFan = BitConverter.ToUInt16(new byte[] { nCmdData[1], nCmdData[0] }, 0);
                                    }
                                    break;
                            }
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // 错误处理
            }
        }

        /// <summary>
        /// Async void click handler. If the menu does not resolve to a ucDevice tile, the click is
        /// ignored; otherwise the tile is passed to RemoveDeviceTile and awaited.
        /// </summary>
        private async void RemoveDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceFromMenu(sender) is ucDevice tile) await RemoveDeviceTile(tile);
        }

        

        #region **************** 设备界面右键功能 ****************

        /// <summary>
        /// Detaches the mouse, drag and drop handlers from a device tile and drops its context menu
        /// after unhooking the menu's own handlers. There is no await, so it completes
        /// synchronously, and any error is swallowed.
        /// </summary>
        private async Task RemoveDevice(ucDevice device)
        {
            try
            {
                // 移除事件处理
                device.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                    new MouseButtonEventHandler(Device_PreviewMouseLeftButtonDown));
                device.RemoveHandler(UIElement.MouseMoveEvent,
                    new MouseEventHandler(Device_MouseMove));
                device.RemoveHandler(UIElement.DropEvent,
                    new DragEventHandler(Device_Drop));

                // 清除右键菜单
                if (device.ContextMenu != null)
                {
                    // Menu events are unhooked before the reference is cleared, because once it is
                    // cleared the menu can no longer be reached from the tile.
                    RemoveContextMenuEvents(device.ContextMenu);
                    device.ContextMenu = null;
                }

               
            }
            catch (Exception)
            {
                // 错误处理
            }
        }

        #endregion

        #region**********************DeviceCommand指令发送************************

        /// <summary>
        /// Pushes the device's EQ bands, then its EQ master switch and, through
        /// UpdateDeviceCommandFromFileLoad, its other settings to the device (SendCurrentSetting,
        /// for a device without a stored settings block). Returns false when no EQ model is found
        /// or when any step throws. Returns true otherwise, including when the device is offline
        /// and nothing is sent.
        /// </summary>
        private async Task<bool> OpenDeviceEQ(DeviceModel device)
        {
            try
            {
                EQMainModel? curEQDevice;
                // nDeviceID is nullable. When an ID is present the EQ model is matched by ID;
                // otherwise it is matched by IP address.
                if (device.nDeviceID != null)
                {
                    curEQDevice = mainModel.EQMainModels
                        .FirstOrDefault(p => p.DeviceModel.nDeviceID == device.nDeviceID);
                }
                else
                {
                    curEQDevice = mainModel.EQMainModels
                    .FirstOrDefault(p => p.DeviceModel.szIpAddress == device.szIpAddress);
                }
                // With no EQ model, nothing is sent: the user sees an error box and the caller
                // gets false.
                if (curEQDevice == null)
                {
                    // 使用 MessageBox.Show 显示对话框
                    System.Windows.MessageBox.Show($"设备 {device.szDeviceNameShow} ID: {device.nDeviceID} 的配置未找到！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                
                var lstTempBand = curEQDevice.lstInputBand;
                if (lstTempBand != null)
                {
                    for (int i = 0; i < lstTempBand.Count; i++)
                    {
                        // lstTempBand is the same list object as curEQDevice.lstInputBand, so each
                        // slot receives the element it already holds.
                        curEQDevice.lstInputBand[i] = lstTempBand[i];
                    }
                }
                
                var eqItem = device;
                // Offline devices skip both sending blocks but still reach
                // UpdateDeviceCommandFromFileLoad, and the method returns true.
                if (eqItem.bOnline)
                {
                     // 批量模式：TCP模式下构建批量命令
                    List<DeviceCommandInfo> TCPDevices = new List<DeviceCommandInfo>();
                    // Exactly eight bands are sent, indexes 0 to 7. If lstInputBand holds fewer,
                    // the indexer throws and the method returns false.
                    for (int i = 0; i < 8; i++)
                    {
                        var item = curEQDevice.lstInputBand[i];
                        // Enum.Parse throws when szDeviceName is not a DeviceType member, and that
                        // exception ends the method with false. Only the serial path uses the
                        // parsed type.
                        var nType = Enum.Parse(typeof(DeviceType), eqItem.szDeviceName);

                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // 存储当前分组值避免闭包问题
                            int currentGroup = i;
                            
                            // 使用正确的TCP映射表格式
                            foreach (var TCPCmdPair in TCPEqTransMap)
                            {
                                var (startCmd, dataFunc) = TCPCmdPair.Value;
                                // Each map entry gives the command code of one setting for the
                                // first band; adding the band index selects that setting for
                                // another band, so band index 3 adds 3 to the start code. This
                                // relies on the eight per-band codes of a setting being
                                // consecutive in OutputCmdType.
                                OutputCmdType outputCmdType = (OutputCmdType)((byte)startCmd + currentGroup);

                                // One command per setting per band is added to the list, with
                                // dataFunc encoding the band's current value into the payload.
                                TCPDevices.Add(new DeviceCommandInfo
                                {
                                    DeviceId = (ushort)eqItem.nDeviceID,
                                    PacketType = PacketType.OUTPUT1,
                                    CmdType = (byte)outputCmdType,
                                    CmdData = dataFunc(item),
                                    IPDestination = eqItem.szIpAddress
                                });

                            }
                        }
                        else
                        {
                            // 串口模式：原有逻辑
                            await SendEQBandCommand((uint)eqItem.nDeviceID, (DeviceType)nType, i, item);

                        }

                    }
                    
                    // TCP批量发送
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP && TCPDevices.Count > 0)
                    {
                        // All band commands go out in a single batched call, made only after every
                        // band has been added.
                        await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(TCPDevices);
                    }
                    
                }

                if (eqItem.bOnline)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // 使用短连接TCP发送命令
                        byte[] data = new byte[] { curEQDevice.bEQ ? (byte)0xFF : (byte)0x00 };
                        // The master switch is sent after the bands, as 0xFF for on and 0x00 for
                        // off, which is the encoding the message decoders above read back.
                        CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)eqItem.nDeviceID, (PacketType.OUTPUT1), (byte)OutputCmdType.EqAllSwitch, data,  eqItem.szIpAddress);
                    }
                    else
                    {
                        var nType = Enum.Parse(typeof(DeviceType), eqItem.szDeviceName);
                        // On the serial path the master switch goes out as one EQ command, with
                        // its payload built by CreateEqSwitchData.
                        SendDeviceCommand((uint)eqItem.nDeviceID, ((DeviceType)nType), DeviceCmdType.EQ, MELVILIX.BLService.DeviceCmdTypeData.CreateEqSwitchData(curEQDevice.bEQ));
                    }
                }
                
                // 强制更新界面命令缓存
                UpdateDeviceCommandFromFileLoad(eqItem, false);
                
                // 强制UI刷新，确保拖动按钮显示正确状态
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
                {
                    // 触发UI刷新
                }, System.Windows.Threading.DispatcherPriority.Render);
                // Reached only after the empty Render-priority dispatcher call has run, so
                // dispatcher work queued at higher priorities, such as Normal and DataBind, has
                // been processed before the caller continues.
                return true;
            }

            catch (Exception)
            {

            }
            // Reached only when a step throws; the exception is discarded and the caller sees
            // false.
            return false;
        }

        #endregion

        /// <summary>
        /// 设备组插入指令
        /// </summary>
        /// <param name="targetGroupEQModel">目标设备组</param>
        /// <param name="targetDevice">目标设备</param>
        /// <returns></returns>
        private async Task DeviceGroupInsertCmd(EQMainModel targetGroupEQModel, DeviceModel targetDevice)
        {
            // Commands for every band are collected here and, in TCP mode, sent in one batch at
            // the end.
            List<DeviceCommandInfo> deviceCmdList = new List<DeviceCommandInfo>();
            // GroupCountBMA2 sets how many bands are pushed, so lstInputBand must hold at least
            // that many entries.
            for (int i = 0; i < targetGroupEQModel.GroupCountBMA2; i++)
            {
                var item = targetGroupEQModel.lstInputBand[i];
                // Parsed for every band, online or not. A name that is not a DeviceType member
                // throws out of this method, since it has no try block.
                var nType = Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName);
                // An offline target gets nothing: the loop still runs, but no commands are added
                // or sent.
                if (targetDevice.bOnline)
                {
                    if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // 存储当前分组值避免闭包问题
                        int currentGroup = i;
                        
                        // 使用正确的TCP映射表格式
                        foreach (var TCPCmdPair in TCPEqTransMap)
                        {
                            var (startCmd, dataFunc) = TCPCmdPair.Value;
                            OutputCmdType outputCmdType = (OutputCmdType)((byte)startCmd + currentGroup);

                            // The band's command code is computed as in OpenDeviceEQ, from the
                            // start code plus the band index. nDeviceID.Value throws
                            // InvalidOperationException when the ID is null.
                            deviceCmdList.Add(new DeviceCommandInfo
                            {
                                DeviceId = (ushort)targetDevice.nDeviceID.Value,
                                PacketType = PacketType.OUTPUT1,
                                CmdType = (byte)outputCmdType,
                                CmdData = dataFunc(item),
                                IPDestination = targetDevice.szIpAddress
                            });
                        }

                    }
                    else
                    {
                        // 串口模式：原有逻辑
                        await SendEQBandCommand((uint)targetDevice.nDeviceID.Value, (DeviceType)nType, i, item);
                    }
                }
            }
            
            // 批量发送所有设备命令
            if (deviceCmdList.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // One batch call carries all collected commands; in serial mode the list stays
                // empty and each band has already been sent.
                await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCmdList);
            }
        }

        private async void MenuInsertBMA2GroupUnit_Click(object sender, RoutedEventArgs e) // EQ：插入分组
        {
            // The group's EQ goes into the device's EQ model and out to the device.
            if (DeviceFromMenu(sender)?.DataContext is not DeviceModel device || device.nGroupID == 0) return;
            // A zero nGroupID counts as no group and returns earlier. ProcessEQModel supplies the
            // EQ model for this group ID.
            var groupEQModel = await ProcessEQModel(device.nGroupID);
            var deviceEQModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == device);
            // The group EQ is copied into the device's EQ model only when one exists. The commands
            // below are built from the group model, so the device itself is updated even without a
            // local EQ model.
            if (deviceEQModel != null) CopyEQDataTo(groupEQModel, deviceEQModel);
            // Sending happens after the copy, so a failed send still leaves the copied values in
            // the device's EQ model.
            await DeviceGroupInsertCmd(groupEQModel, device);
        }

        private async Task RemoveTargetEQGroupModel(DeviceModel targetSourceDevice)
        {
           
        }
    }
}
