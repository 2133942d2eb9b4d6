/*
 * Builds device commands from the shared CCommonInfo device lists and sends them through the TCP
 * managers, and turns incoming device messages into updates of the device and EQ models. Outgoing
 * commands are either collected into a DeviceCommandInfo list and sent as one batch, or sent one
 * at a time with SendDeviceCommand, addressed to the IP held for the device. Incoming messages are
 * put on _messageQueue by the receive handler and drained one at a time by a single background
 * loop. That loop routes each message by the mainStep value read when the message is handled.
 * Discovery replies fill lstFindDevices, state replies update DeviceModel and DeviceStateModel on
 * the dispatcher, and EQ replies fill the EQ band model. _deviceAccessLock guards lookups in the
 * shared lists, and _queryTaskLock guards the state updates.
 */
using MELVILIX.BLService;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using DYDataPacketBuilder = MELVILIX.BLService.TCPWACommunication.DYDataPacketBuilder;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using DeviceModel = MELVILIX.VMModel.DeviceModel;

namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 主程序统一处理参数
        /// <summary>
        /// 检查并更新ID冲突状态
        /// </summary>
        /// <param name="deviceId">设备ID</param>
        private void CheckAndUpdateConflictStatus(int deviceId)
        {
            // 查找所有具有相同ID的设备
            var devicesWithSameId = CCommonInfo.lstDevices
                .Where(p => p.nDeviceID == deviceId)
                .ToList();

            // 如果查找完成后，相同ID设备个数小于等于1，则将他们的bIDConflict属性都设置为false
            if (devicesWithSameId.Count <= 1)
            {
                // With zero matches this loop does nothing; with one match it clears that device's
                // flag. Example: IDs 3, 3, 5 flag both 3s; after one moves to 4, a call with 3
                // clears the other. The moved device's flag changes only when the method is called
                // with its new ID.
                foreach (var device in devicesWithSameId)
                {
                    device.bIDConflict = false;
                }
            }
            // 如果查找完成后，相同ID设备个数大于1，则将他们的bIDConflict属性都设置为true
            else
            {
                // Two or more devices share the ID, so each of them is flagged. Devices with other
                // IDs are not touched.
                foreach (var device in devicesWithSameId)
                {
                    device.bIDConflict = true;
                }
            }
        }
        #endregion 主程序统一处理参数

        #region 发送报文
        /// <summary>
        /// 激活设备
        /// </summary>
        /// <param name="bconnect">ture-全部设备、false-部分设备</param>
        /// <returns>完成</returns>
        private async Task SendConnectDeviceAsync(bool bconnect)
        {
            // 批量发送
            List<DeviceCommandInfo> deviceCommands = new List<DeviceCommandInfo>();
            // true targets the devices found by TCP discovery, addressed by their discovered IP.
            // false targets the online devices in the model list, addressed by the IP stored on
            // the model.
            if (bconnect)
            {
                // With an empty discovery list the batch stays empty, but it is still passed to
                // SendDeviceBatchCommands below.
                if (CCommonInfo.lstTCPFindDevices.Count > 0)
                {
                    for (int i = 0; i < CCommonInfo.lstTCPFindDevices.Count; i++)
                    {
                        var device = CCommonInfo.lstTCPFindDevices[i];

                        // A discovered device with no matching model entry is still activated.
                        // Only a model entry with the same ID whose name does not match the
                        // discovered type is skipped.
                        var DevModel = CCommonInfo.lstDevices.FirstOrDefault(d => Convert.ToInt32(d.nDeviceID) == device.DeviceId);
                        if (DevModel != null)
                        {
                            // CompareEnumTCPNameByValue checks the discovered DeviceType byte
                            // against the model's szDeviceName. On a mismatch the device is left
                            // out of the batch.
                            if (!CCommonInfo.CompareEnumTCPNameByValue((byte)CCommonInfo.lstTCPFindDevices[i].DeviceType, DevModel.szDeviceName))
                            {// TCP和设备中名字判断
                                continue;
                            }
                        }

                        // 构建激活命令
                        byte[] cmdData = { 0xFF };
                        // This branch uses payload 0xFF. The other branch uses 0x00 with the same
                        // CONN/Connect packet and command type.
                        deviceCommands.Add(new DeviceCommandInfo // 定义每个参数内容
                        {
                            DeviceId = device.DeviceId,            // 设备ID
                            PacketType = PacketType.CONN, // 命令类型
                            CmdType = (byte)TCPWACommunication.DeviceConnCmdType.Connect,        // 命令类型
                            CmdData = cmdData,                     // 命令数据
                            IPDestination = device.szIpAddress     // IP地址
                        });
                    }
                }
            }
            else // 查询设备状态，EQ系数通过此函数使设备激活
            {
                // Offline model entries are skipped. nDeviceID is read with .Value, so every
                // online entry needs an ID set, or .Value throws.
                for (int i = 0; i < CCommonInfo.lstDevices.Count; i++)
                {
                    var device = CCommonInfo.lstDevices[i];
                    if (device.bOnline)                 // 使设备激活
                    {
                        // 构建激活命令
                        byte[] cmdData = { 0x00 };
                        deviceCommands.Add(new DeviceCommandInfo            // 定义每个参数内容
                        {
                            DeviceId = (ushort)device.nDeviceID.Value,      // 设备ID
                            PacketType = PacketType.CONN,          // 命令类型
                            CmdType = (byte)TCPWACommunication.DeviceConnCmdType.Connect,                 // 命令类型
                            CmdData = cmdData,                              // 命令数据
                            IPDestination = device.szIpAddress              // IP地址
                        });
                    }
                }
            }

            // 批量发送
            await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCommands);
        }

        /// <summary>
        /// 取消激活设备
        /// </summary>
        /// <param name="ndeviceorgroupidid">设备ID或组ID</param>
        /// <param name="bgroup">true-按组、false-单个设备</param>
        /// <returns></returns>
        private async Task SendDisConnectDeviceAsync(int ndeviceorgroupidid, bool bgroup)
        {
            // true sends to every online member of the group whose nGroupID equals the argument.
            // false sends to the single device with that nDeviceID.
            if (bgroup)
            {
                List<DeviceCommandInfo> deviceCommands = new List<DeviceCommandInfo>();
                // Group membership is read from the model list, not from discovery, so each
                // command goes to the IP stored on the model entry.
                var devicesInSameGroup = CCommonInfo.lstDevices.Where(d => d.nGroupID == ndeviceorgroupidid).ToList();

                foreach (var device in devicesInSameGroup)
                {// 对该分组内每个在线设备发送取消激活指令
                    if (device.bOnline)
                    {
                        // Builds the same CONN/Connect packet with payload 0x00 that
                        // SendConnectDeviceAsync(false) builds for each online device.
                        byte[] cmdData = new byte[] { 0x00 };
                        deviceCommands.Add(new DeviceCommandInfo
                        {
                            DeviceId = (ushort)device.nDeviceID.Value, // 设备ID
                            PacketType = PacketType.CONN,     // 命令类型
                            CmdType = (byte)TCPWACommunication.DeviceConnCmdType.Connect,            // 命令类型
                            CmdData = cmdData,                          // 命令数据
                            IPDestination = device.szIpAddress         // IP地址
                        });
                    }
                }

                // An empty group, or a group with no online member, sends nothing.
                if (deviceCommands.Count > 0)
                {
                    // 批量发送
                    await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCommands);
                }
            }
            else
            {
                // The single-device path looks up the first model entry with this ID. Its IP and
                // online flag decide whether and where the command goes.
                var device = CCommonInfo.lstDevices.FirstOrDefault(d => d.nDeviceID == ndeviceorgroupidid);
                // An offline device gets no command, and the method returns at once.
                if (!device.bOnline) { return; }
                ushort nDeviceAddress = (ushort)device.nDeviceID.Value;

                // 构建取消激活命令
                byte[] cmdData = { 0x00 };
                // Sent alone through SendDeviceCommand rather than as a batch. This call is not
                // awaited.
                CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceAddress, PacketType.CONN, (byte)TCPWACommunication.DeviceConnCmdType.Connect, cmdData, device.szIpAddress);
            }
        }

        /// <summary>
        /// 点亮主机红色指示灯
        /// </summary>
        /// <param name="bsignal"></param>
        /// <returns></returns>
        private async Task SendSignalDeviceAsync(bool bsignal)
        {
            // Outside TCP mode the method does nothing.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                List<DeviceCommandInfo> deviceCommands = new List<DeviceCommandInfo>();
                // Every online model entry gets one TCPCONTROL/LevelUpload command. Offline
                // entries are skipped.
                for (int i = 0; i < CCommonInfo.lstDevices.Count; i++)
                {
                    var device = CCommonInfo.lstDevices[i];
                    if (device.bOnline)                 // 使设备激活
                    {
                        byte[] cmdData;
                        // The flag picks the one-byte payload: true gives 0x01 and false gives
                        // 0x00. The packet and command type are the same in both cases.
                        if (bsignal)
                        {
                            cmdData = new byte[] { 0x01 };// 构建激活命令
                        }
                        else
                        {
                            cmdData = new byte[] { 0x00 };
                        }

                        deviceCommands.Add(new DeviceCommandInfo       // 定义每个参数内容
                        {
                            DeviceId = (ushort)device.nDeviceID.Value, // 设备ID
                            PacketType = PacketType.TCPCONTROL,            // 命令类型
                            CmdType = (byte)TCPWACommunication.TcpControlCmdType.LevelUpload,   // 命令类型
                            CmdData = cmdData,                         // 命令数据
                            IPDestination = device.szIpAddress         // IP地址
                        });
                    }
                }

                // The TCP mode check is repeated before sending. An empty list, meaning no device
                // online, sends nothing.
                if (deviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP) // TCP连接下执行此函数
                {
                    await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCommands);
                }
            }
        }

        /// <summary>
        /// 取消设备指示信号
        /// </summary>
        /// <param name="ndeviceorgroupid">设备ID或组ID</param>
        /// <param name="bgroup">true-按组、false-单个设备</param>
        /// <returns></returns>
        private async Task SendDisSignalDeviceAsync(int ndeviceorgroupid, bool bgroup)
        {
            // Outside TCP mode nothing is sent, whether the call is for a group or for one device.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                if (bgroup)
                {
                    List<DeviceCommandInfo> deviceCommands = new List<DeviceCommandInfo>();
                    // Selects the group's members by nGroupID. Only members marked online get a
                    // command.
                    var devicesInSameGroup = CCommonInfo.lstDevices.Where(d => d.nGroupID == ndeviceorgroupid).ToList();

                    foreach (var device in devicesInSameGroup)
                    {// 对该分组内每个在线设备发送取消指示信号的指令
                        if (device.bOnline)
                        {
                            // Payload 0x00 with TCPCONTROL/LevelUpload, the same packet
                            // SendSignalDeviceAsync(false) sends to each online device.
                            byte[] cmdData = new byte[] { 0x00 };

                            deviceCommands.Add(new DeviceCommandInfo
                            {
                                DeviceId = (ushort)device.nDeviceID.Value,// 设备ID
                                PacketType = PacketType.TCPCONTROL,           // 命令类型
                                CmdType = (byte)TCPWACommunication.TcpControlCmdType.LevelUpload,  // 命令类型
                                CmdData = cmdData,                        // 命令数据
                                IPDestination = device.szIpAddress        // IP地址
                            });
                        }
                    }

                    // The group batch is started here but not awaited.
                    if (deviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
                    {
                        // 批量发送
                        CCommonInfo.TcpShortManager.SendDeviceBatchCommands(deviceCommands);
                    }
                }
                else
                {
                    // Looks up the first model entry with the given ID. The offline check on the
                    // next line returns without sending.
                    var device = CCommonInfo.lstDevices.FirstOrDefault(d => d.nDeviceID == ndeviceorgroupid);
                    if (!device.bOnline) { return; }

                    ushort nDeviceAddress = (ushort)device.nDeviceID.Value;

                    // 构建取消指示信号命令
                    byte[] cmdData = { 0x00 };
                    // One TCPCONTROL/LevelUpload command with payload 0x00, sent to the IP stored
                    // on the model entry.
                    CCommonInfo.TcpShortManager.SendDeviceCommand(nDeviceAddress, PacketType.TCPCONTROL, (byte)TCPWACommunication.TcpControlCmdType.LevelUpload, cmdData, device.szIpAddress);
                }
            }
        }
        #endregion 发送报文

        #region 查询设备参数

        /// <summary>
        /// 使用TCP连接方式获取设备
        /// </summary>
        private async Task TCPFindDeviceAsync()
        {
            // Any exception ends the search without rethrowing. The finally block still reports
            // the found count and sets FINDEND.
            try
            {
                // FINDING is set before the first broadcast, so replies dequeued from now on are
                // routed to HandleDeviceFinding.
                mainStep = MAINSTEP.FINDING;// 查找设备阶段
                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                {
                    // Runs at most three broadcast rounds. It stops early once the discovery list
                    // holds at least the expected number of devices.
                    const int maxRetries = 3; // 最大重试次数
                    for (int retry = 0; retry < maxRetries; retry++)
                    {
                        // The per-interface broadcasts run on a pool thread. Each local network
                        // interface in lstnetworkInterLocalInfo gets one CONN/Call packet sent to
                        // its broadcast address.
                        await Task.Run(() =>
                        {
                            // 遍历所有可用的网络接口
                            foreach (var localInfo in CCommonInfo.lstnetworkInterLocalInfo.ToList())
                            {
                                // The payload is szUdpBroadCast in UTF-8. DataLen stores the
                                // length as a byte, so the payload must fit in 255 bytes.
                                byte[] cmdData = Encoding.UTF8.GetBytes(szUdpBroadCast);

                                // 创建TCP查找命令
                                TCPCommMessage findCommand = new TCPCommMessage
                                {
                                    DeviceId = 0x0000,           // 广播查找命令
                                    PacketType = PacketType.CONN,      // read/write 为控制命令，DIRECT为查询命令
                                    CmdType = (byte)TCPWACommunication.DeviceConnCmdType.Call,       // 查找设备命令类型
                                    DataLen = (byte)cmdData.Length, // 数据长度
                                    Data = cmdData,              // 查找命令数据
                                    IPAddress = localInfo.LocalIP.ToString(),
                                    Port = CCommonInfo.nUDPPort, // 本地UDP端口
                                    IPDestination = localInfo.BroadcastAddress.ToString() // 广播地址
                                };

                                // 发送广播命令
                                CCommonInfo.UDPCommunication.FindDevicesMultiNIC(findCommand, CCommonInfo.nUDPPort, localInfo, CCommonInfo.expectedFindTCPDeviceCount);
                            }
                        });

                        // 动态等待，最大等待WINMESSAGE_DELAY毫秒
                        // 根据设备数量动态调整等待时间，设备越多等待时间越长
                        int waitDelay = GetWaitDelay(CCommonInfo.expectedFindTCPDeviceCount);
                        // The wait grows with the expected count: up to 5 waits 500 ms, up to 10
                        // waits WINMESSAGE_DELAY, up to 30 waits 1500 ms, and anything larger
                        // waits 3000 ms.
                        await Task.Delay(waitDelay);

                        // 如果已经找到所有设备，可以提前结束
                        if (CCommonInfo.lstTCPFindDevices.Count >= CCommonInfo.expectedFindTCPDeviceCount)
                        {
                            // Success is counted on lstTCPFindDevices, against
                            // expectedFindTCPDeviceCount.
                            break;
                        }

                        // 如果未达到最大重试次数但还没找到所有设备，继续重试
                        if (retry < maxRetries - 1)
                        {
                            // 在设备较多时增加重试延迟
                            int retryDelay = GetRetryDelay(CCommonInfo.expectedFindTCPDeviceCount);
                            // The retry delay is skipped after the last round. Example: 20
                            // expected devices that never all reply give 1500 ms three times, plus
                            // the GetRetryDelay value for 30 or fewer (WINMESSAGE_DELAY) twice.
                            await Task.Delay(retryDelay);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 处理网络连接或查找设备时发生的异常
                return;
            }
            finally
            {
                // 查找结束后更新界面
                MainFindStepChanged?.Invoke(CCommonInfo.lstTCPFindDevices.Count, true);
                // mainStep moves to FINDEND only after MainFindStepChanged has been raised with
                // the final count and true.
                mainStep = MAINSTEP.FINDEND;
            }
        }

        /// <summary>
        /// 根据设备数量计算等待延迟
        /// </summary>
        /// <param name="expectedDeviceCount">预期设备数量</param>
        /// <returns>等待延迟时间（毫秒）</returns>
        private int GetWaitDelay(int expectedDeviceCount)
        {
            // 设备数量越多，等待时间越长
            return expectedDeviceCount switch
            {
                <= 5 => 500,   // 少量设备：0.5秒
                <= 10 => WINMESSAGE_DELAY,  // 中等数量：1秒
                <= 30 => 1500, // 较多设备：1.5秒
                _ => 3000      // 大量设备：3秒
            };
        }

        /// <summary>
        /// 根据设备数量计算重试延迟
        /// </summary>
        /// <param name="expectedDeviceCount">预期设备数量</param>
        /// <returns>重试延迟时间（毫秒）</returns>
        private int GetRetryDelay(int expectedDeviceCount)
        {
            // 设备数量越多，重试延迟越长
            return expectedDeviceCount switch
            {
                <= 5 => 300,   // 少量设备：0.3秒
                <= 10 => 800,  // 中等数量：0.8秒
                <= 30 => WINMESSAGE_DELAY, // 较多设备：1秒
                _ => 2000      // 大量设备：2秒
            };
        }

        /// <summary>
        /// 逻辑电脑与物理设备联系
        /// </summary>
        private async Task SendSynchDevices()
        {
            // Outside TCP mode nothing is sent, and no model IP is refreshed.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // 批量激活
                List<DeviceCommandInfo> deviceCommands = new List<DeviceCommandInfo>();

                // Every discovered device gets a SYNCH/SyncStart command with payload 0xFF,
                // whether or not it has a model entry.
                for (int i = 0; i < CCommonInfo.lstTCPFindDevices.Count; i++)
                {
                    var device = CCommonInfo.lstTCPFindDevices[i];

                    // 构建激活命令
                    byte[] cmdData = { 0xFF };
                    deviceCommands.Add(new DeviceCommandInfo
                    {
                        DeviceId = device.DeviceId,
                        PacketType = PacketType.SYNCH, // 读数据
                        CmdType = (byte)TCPWACommunication.DeviceSynchCmdType.SyncStart,  // 建立联系
                        CmdData = cmdData,              // 命令数据
                        IPDestination = device.szIpAddress // IP地址
                    });

                    // A model entry with the same ID takes the discovered IP, so later commands
                    // built from the model list go to the address found by discovery.
                    var modelDevice = CCommonInfo.lstDevices.FirstOrDefault(p => p.nDeviceID == device.DeviceId);
                    if (modelDevice != null)
                    {
                        modelDevice.szIpAddress = device.szIpAddress;
                    }
                }

                if (deviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP) // TCP连接下执行此函数
                {
                    // This batch goes through TcpLongManager, while the other senders here use
                    // TcpShortManager. The call is not awaited.
                    CCommonInfo.TcpLongManager.SendDeviceBatchCommands(deviceCommands);
                }
            }
        }

        /// <summary>
        /// 更换DeviceId地址
        /// </summary>
        /// <param name="changeDevice"></param>
        private async void SendChangeDeviceID(SetDeviceSystem changeDevice)
        {
            // Outside TCP mode neither the device nor the local model is changed.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // The old ID is used to find the device in the discovery list. The command is sent
                // to that device's old address, with the old ID in the header.
                int ndeviceID = changeDevice.nOldDeviceID;
                var findDevice = CCommonInfo.lstTCPFindDevices.FirstOrDefault(m => m.DeviceId == ndeviceID);

                if (findDevice != null)
                {
                    // 构建命令 ushort(转大端后要增加两位在数据区，达到：数据长度+地址+类型+功能码+大端数据 的数据要求)
                    ushort nNewID = (ushort)changeDevice.nNewDeviceID;
                    // GetBytes returns the bytes in machine order. The cast to ushort keeps only
                    // the low 16 bits, so 65537 becomes 1.
                    byte[] addressBytes = BitConverter.GetBytes(nNewID);
                    byte[] cmdData;
                    // On little-endian machines the two bytes are swapped into big-endian order.
                    // Example: ID 258 (0x0102) gives {0x02, 0x01}, which is sent as {0x01, 0x02}.
                    if (BitConverter.IsLittleEndian)
                    {
                        // 转换为大端序
                        cmdData = new byte[] { addressBytes[1], addressBytes[0] };
                    }
                    else
                    {
                        cmdData = addressBytes;
                    }

                    // 创建TCP命令
                    CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)ndeviceID, PacketType.TCPCONTROL, (byte)TCPWACommunication.TcpControlCmdType.ModifyId, cmdData, findDevice.szIpAddress);

                    // The model entry is renamed right after the command is sent, without waiting
                    // for a reply. The discovery list entry keeps the old ID, and ID conflict
                    // flags are not recomputed here.
                    var device = CCommonInfo.lstDevices.FirstOrDefault(p => p.nDeviceID == ndeviceID);
                    if (device != null)
                    {
                        device.nDeviceID = nNewID;
                    }
                }
            }
        }

        /// <summary>
        /// 更换设备DHCP模式为自动获取IP地址
        /// </summary>
        /// <param name="setDeviceDHCP"></param>
        private async void SendSetDeviceDHCP(SetDeviceSystem setDeviceDHCP)
        {
            // Outside TCP mode no command is sent.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                int ndeviceID = setDeviceDHCP.nOldDeviceID;
                var findDevice = CCommonInfo.lstTCPFindDevices.FirstOrDefault(m => m.DeviceId == ndeviceID);
                if (findDevice != null)
                {
                    // A one-byte payload, left at zero by the array allocation.
                    byte[] cmdData = new byte[1];
                    // Only a device present in the discovery list gets the command, sent to its
                    // discovered IP.
                    CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)ndeviceID, PacketType.TCPCONTROL, (byte)TCPWACommunication.TcpControlCmdType.SetDhcp, cmdData, findDevice.szIpAddress);
                }
            }
        }

        /// <summary>
        /// 更换设备DHCP模式为指定IP地址
        /// </summary>
        /// <param name="setDeviceSTATIC"></param>
        private async void SendSetDeviceSTATIC(SetDeviceSystem setDeviceSTATIC)
        {
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // IP, mask and gateway are taken as strings and packed by NetworkValidator into
                // the payload.
                int ndeviceID = setDeviceSTATIC.nOldDeviceID;
                string szIP = setDeviceSTATIC.szIP;
                string szNetMask = setDeviceSTATIC.szNetMask;
                string szGateWay = setDeviceSTATIC.szGateWay;
                var findDevice = CCommonInfo.lstTCPFindDevices.FirstOrDefault(m => m.DeviceId == ndeviceID);

                if (findDevice != null)
                {
                    byte[] cmdData = NetworkValidator.ConvertNetworkSettingsToBytes(szIP, szNetMask, szGateWay);
                    CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)ndeviceID, PacketType.TCPCONTROL, (byte)TCPWACommunication.TcpControlCmdType.SetStaticIp, cmdData, findDevice.szIpAddress);

                    // The model entry takes the requested IP as soon as the command is sent.
                    // Commands built from the model list then target the new address, while the
                    // discovery list keeps the old one.
                    var modelDevice = CCommonInfo.lstDevices.FirstOrDefault(p => p.nDeviceID == ndeviceID);
                    if (modelDevice != null)
                    {
                        modelDevice.szIpAddress = szIP;
                    }
                }
            }
        }

        #endregion 查询设备参数

        #region 主程序接收到数据逻辑处理
        /// <summary>
        /// Communication errors reported through this handler are ignored.
        /// </summary>
        private void WiredArrayCommunication_Error(object sender, CommErrorEventArgs e)
        {
        }

        /// <summary>
        /// 设备连接状态更改后触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WiredArrayCommunication_StatusChanged(object sender, CommStatusChangedEventArgs e)
        {
        }

        /// <summary>
        /// 如果收到消息则执行下列步骤
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WiredArrayCommunication_MessageReceived(object sender, CommMessage e)
        {
            // 将消息加入队列中
            _messageQueue.Enqueue(e);

            // 启动处理队列的任务（如果尚未启动）
            if (!_isProcessingRunning)
            {
                // Starts the consumer loop if it is not running. StartProcessingTask checks the
                // flag again before it creates anything.
                StartProcessingTask();
            }
        }

        /// <summary>
        /// 启动处理队列的任务
        /// </summary>
        private void StartProcessingTask()
        {
            // Keeps a single consumer loop. A second start while the flag is set returns without
            // creating a new task.
            if (_isProcessingRunning)
                return;

            _isProcessingRunning = true;
            // Each start creates a fresh CancellationTokenSource and replaces the field. The new
            // loop watches the new token.
            _cancellationTokenSource = new CancellationTokenSource();

            // The loop runs on a pool thread and is not awaited. Its finally block clears the
            // running flag when it ends.
            Task.Run(() => ProcessMessageQueue(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
        }

        /// <summary>
        /// 处理消息队列中的数据
        /// </summary>
        private async Task ProcessMessageQueue(CancellationToken cancellationToken)
        {
            try
            {
                // Handles messages one at a time, in queue order. Each one is awaited fully,
                // dispatcher work included, before the next is dequeued.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // When the queue is empty the loop sleeps 50 ms and checks again. Cancellation
                    // during that sleep ends the loop through OperationCanceledException.
                    if (_messageQueue.TryDequeue(out var message))
                    {
                        // 直接在ProcessMessageQueue中当前线程(QueueTaskProcessor)执行，主界面处理
                        await ProcessMessageBasedOnMainStep(message);
                    }
                    else
                    {
                        // 队列为空，等待一段时间继续检查
                        await Task.Delay(50, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 取消操作，正常退出
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clearing the flag lets the next received message start a new loop through
                // StartProcessingTask.
                _isProcessingRunning = false;
            }
        }

        /// <summary>
        /// 根据MAINSTEP枚举值处理消息
        /// </summary>
        /// <param name="message"></param>
        private async Task ProcessMessageBasedOnMainStep(CommMessage message)
        {
            // mainStep is read once, so the switch and UpdateUI see the same step even if mainStep
            // changes while this message is awaited.
            var currentMainStep = mainStep;

            try
            {
                // 在锁保护下获取设备引用
                DeviceModel device = null;
                EQMainModel eQMainModel = null;

                // The lookup and the timestamp are done under _deviceAccessLock, the same lock
                // HandleDeviceFinding and UpdateUI take for the shared lists.
                lock (_deviceAccessLock)
                {
                    device = CCommonInfo.lstDevices.FirstOrDefault(d => d.nDeviceID == message.DeviceId);
                    // The EQ model is matched by reference to the found DeviceModel. Without a
                    // device it stays null.
                    eQMainModel = device != null ?
                        mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == device) : null;

                    if (device != null) // 在锁保护下更新
                    {
                        // Any message from a known device refreshes dtUDPTime, whatever the step
                        // and command type.
                        device.dtUDPTime = DateTime.Now;
                    }
                }

                switch (currentMainStep)
                {
                    case MAINSTEP.IDE:
                        // In the idle step, state replies go to HandleDeviceStateQueryPart, which
                        // checks bGroupSelected itself.
                        if (message.CmdType == DeviceCmdType.STATE && device != null)
                        {
                            await HandleDeviceStateQueryPart(message, device, eQMainModel);
                        }
                        break;
                    case MAINSTEP.FINDING:
                        // During discovery only firmware-name replies are used, and the device
                        // does not need to exist in the model yet.
                        if (message.CmdType == DeviceCmdType.DeviceFirmwareName)
                        {
                            HandleDeviceFinding(message);
                        }
                        break;
                    case MAINSTEP.QUERYSTATEING:
                        // State replies during a state query are used only outside TCP mode.
                        // bGroupSelected picks the group update or the full single-device update.
                        if (CCommonInfo.communicationMode != CommunicationMode.TCP &&
                            message.CmdType == DeviceCmdType.STATE &&
                            device != null)
                        {
                            // 单独运行状态查询时分两种情况
                            if (mainModel.bGroupSelected)
                            {
                                // 当组选择状态下执行组画面更新
                                await HandleDeviceStateQueryPart(message, device, eQMainModel);
                            }
                            else
                            {
                                // 当组未选择状态（单个设备）下执行设备画面更新
                                await HandleDeviceStateQuery(message, device, eQMainModel);
                            }
                        }
                        break;
                    case MAINSTEP.QUERYEQING:
                        // EQ replies need both a known device and its EQ model. In TCP mode they
                        // are ignored in this step.
                        if (CCommonInfo.communicationMode != CommunicationMode.TCP &&
                            device != null &&
                            eQMainModel != null)
                        {
                            await HandleEQQuery(message, eQMainModel);
                        }
                        break;
                    // Other steps, FINDEND among them, only refresh dtUDPTime for known devices.
                    // UpdateUI then does nothing for them.
                    default:
                        // 处理其他步骤
                        break;
                }

                // 更新UI
                await UpdateUI(currentMainStep);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 处理查找阶段的消息
        /// </summary>
        /// <param name="message">消息对象</param>
        private void HandleDeviceFinding(CommMessage message)
        {
            // The whole payload is read as ASCII and becomes the device name.
            var szmessage = Encoding.ASCII.GetString(message.Data);

            lock (_deviceAccessLock)
            {
                // 检查设备是否已存在
                var foundDevice = CCommonInfo.lstFindDevices.FirstOrDefault(d => d.DeviceId == message.DeviceId);
                // The first reply for an ID wins. Later replies with the same ID but another name
                // or type are dropped, so a repeated broadcast adds no duplicates.
                if (foundDevice == null)
                {
                    var device = new FindDevice()
                    {
                        DeviceId = message.DeviceId,
                        DeviceType = message.DeviceType,
                        DeviceName = szmessage,
                    };
                    CCommonInfo.lstFindDevices.Add(device);
                }
            }
        }

        /// <summary>
        /// 执行设备状态查询中对设备参数的更新
        /// </summary>
        /// <param name="message"></param>
        /// <param name="device"></param>
        /// <param name="eQMainModel"></param>
        private async Task HandleDeviceStateQuery(CommMessage message, DeviceModel device, EQMainModel eQMainModel)
        {
            // The update runs on the application dispatcher, and the caller waits for it to
            // finish. _queryTaskLock is taken inside that dispatcher call.
            await Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                lock (_queryTaskLock)
                {
                    if (device != null)
                    {
                        // ParseDeviceStateData builds a new DeviceStateModel from the message. Its
                        // fields are then compared with the device's current values.
                        var newDeviceState = ParseDeviceStateData(message);

                        // 按需更新，减少不必要的赋值操作
                        if (device.bMute != newDeviceState.bMute)
                        {
                            device.bMute = newDeviceState.bMute;                               // MUTE
                        }
                        if (device.bPolarity != newDeviceState.bPolarity)
                        {
                            device.bPolarity = newDeviceState.bPolarity;                       // ORIG
                        }
                        if (device.bMode != newDeviceState.bModeEnabled)
                        {
                            device.bMode = newDeviceState.bModeEnabled;                        // SA 开关
                        }
                        // The parsed mode is written to both nMode and nSAMode.
                        var nNewSAMode = Convert.ToInt16(newDeviceState.nMode);
                        if (device.nMode != nNewSAMode)
                        {
                            device.nMode = nNewSAMode;                                         // SA MODE
                        }
                        if (device.nSAMode != nNewSAMode)
                        {
                            device.nSAMode = nNewSAMode;                                       // SA MODE
                        }
                        var nNewAAC = Convert.ToInt16(newDeviceState.nAAC);
                        if (device.nAAC != nNewAAC)
                        {
                            device.nAAC = nNewAAC;                                             // AAC MODE
                        }

                        if (device.bAAC != newDeviceState.bAACEnabled)
                        {
                            device.bAAC = newDeviceState.bAACEnabled;                          // AAC 开关
                        }

                        // 音量
                        var nNewGain = Convert.ToInt16(newDeviceState.nGain);
                        if (nNewGain != device.nGain)
                        {
                            // Gain, HPF and LPF go through the Update*Safely methods instead of a
                            // plain assignment.
                            device.UpdateGainSafely(nNewGain);
                        }

                        // 延时
                        if (device.nDelay != newDeviceState.nDelay)
                        {
                            device.nDelay = newDeviceState.nDelay;                             // DELAY
                        }

                        // 高通
                        var nNewHPF = Convert.ToInt16(newDeviceState.nHPF);
                        if (device.nHPF != nNewHPF)
                        {
                            device.UpdateHPFSafely(nNewHPF);
                        }

                        // 低通
                        var nNewLPF = Convert.ToInt16(newDeviceState.nLPF);
                        // An LPF value of 0 is ignored. Example: the device holds 120 and the
                        // reply carries 0, so 120 stays.
                        if (device.nLPF != nNewLPF && nNewLPF != 0)
                        {
                            device.UpdateLPFSafely(nNewLPF);
                        }

                        // 直接更新属性而非替换整个对象
                        if (device.DeviceStateModel == null)
                        {
                            // The first reply adopts the parsed object itself. Later replies copy
                            // into the existing instance, so anything holding that
                            // DeviceStateModel sees the new values.
                            device.DeviceStateModel = newDeviceState;
                        }
                        else
                        {
                            // 将新状态的属性复制到现有对象
                            UpdateDeviceStateModelProperties(device.DeviceStateModel, newDeviceState);
                            // dtUDPTime is set again here only on the copy path. The first-reply
                            // path relies on the stamp set when the message was dequeued.
                            device.dtUDPTime = DateTime.Now;
                        }

                        // EQ开关回显
                        if (eQMainModel != null && eQMainModel.bEQ != newDeviceState.bEQEnabled)
                        {
                            // The EQ on/off state reported by the device is mirrored into the EQ
                            // model when it differs.
                            eQMainModel.bEQ = newDeviceState.bEQEnabled;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 执行设备状态查询中对组画面的更新
        /// </summary>
        /// <param name="message"></param>
        /// <param name="device"></param>
        /// <param name="eQMainModel"></param>
        private async Task HandleDeviceStateQueryPart(CommMessage message, DeviceModel device, EQMainModel eQMainModel)
        {
            // Shares the dispatcher-plus-lock pattern with HandleDeviceStateQuery. Both update
            // paths below need device.DeviceStateModel to be non-null.
            await Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                lock (_queryTaskLock)
                {
                    // The parsed state is used in two ways. Without a selected group it updates
                    // the device fully; with a group selected it updates only the live status
                    // fields.
                    var newDeviceState = ParseDeviceStateData(message);

                    // 当未选择组时，执行单个设备参数更新逻辑
                    if (!mainModel.bGroupSelected)
                    {
                        // 音量发生变化优先执行
                        var nNewGain = Convert.ToInt16(newDeviceState.nGain);
                        // Gain is checked first, then HPF and LPF, with the same zero-LPF rule as
                        // HandleDeviceStateQuery.
                        if (nNewGain != device.nGain)
                        {
                            device.UpdateGainSafely(nNewGain);
                        }

                        // 高通
                        var nNewHPF = Convert.ToInt16(newDeviceState.nHPF);
                        if (device.nHPF != nNewHPF)
                        {
                            device.UpdateHPFSafely(nNewHPF);
                        }

                        // 低通
                        var nNewLPF = Convert.ToInt16(newDeviceState.nLPF);
                        if (device.nLPF != nNewLPF && nNewLPF != 0)
                        {
                            device.UpdateLPFSafely(nNewLPF);
                        }

                        // 设备温度高时，出现堵塞标识
                        var bLimitTemp = device.DeviceStateModel.nTemperature < CCommonInfo.dUpperTemperatureLimit ? false : true;
                        // Reads the temperature already stored, not the new reply. At or above
                        // dUpperTemperatureLimit it gives true: with a limit of 80 and a stored
                        // 85, bLimitTemp becomes true.
                        device.DeviceStateModel.bLimitTemp = bLimitTemp;

                        // OFFSET延时
                        if (device.nDelay != newDeviceState.nDelay)
                        {
                            // Delay is written directly, without an Update*Safely method.
                            device.nDelay = newDeviceState.nDelay;
                        }

                        // 某个设备参数发生变化后也要更新，否则设备中组参数变化后，设备显示的参数不更新
                        UpdateDeviceStateModelProperties(device.DeviceStateModel, newDeviceState); // 仅更新单个设备的Model
                        // dtUDPTime is refreshed on the dispatcher after the full copy.
                        device.dtUDPTime = DateTime.Now;
                        // Returning here skips the group-only copy below.
                        return;
                    }

                    // With a group selected only levels, mute, tilt, AC, temperature, fan, limit,
                    // signal and clip flags are copied. Gain, delay, filters and mode on the
                    // device stay as they were.
                    UpdateGroupStateModelProperties(device.DeviceStateModel, newDeviceState);
                    device.dtUDPTime = DateTime.Now;
                }
            });
        }

        // 将源状态的全部属性复制到目标状态
        private void UpdateDeviceStateModelProperties(DeviceStateModel target, DeviceStateModel source)
        {
            // Copies every field listed here from the freshly parsed state onto the device's
            // long-lived state object. The model's own gain, filter and delay properties are not
            // touched.
            target.nInputLevel = source.nInputLevel;
            target.nLowLevel = source.nLowLevel;
            target.nMidLevel = source.nMidLevel;
            target.nHighLevel = source.nHighLevel;
            target.nTilt = source.nTilt;
            target.nAC = source.nAC;
            target.nTemperature = source.nTemperature;
            target.nFan = source.nFan;
            target.bLimit = source.bLimit;
            target.bSIG = source.bSIG;
            target.bCLIP = source.bCLIP;
            target.nHPF = source.nHPF;
            target.nLPF = source.nLPF;
            target.nMode = source.nMode;
            target.nAAC = source.nAAC;
            target.bMute = source.bMute;
            target.bPolarity = source.bPolarity;
            target.nDelay = source.nDelay;
            target.nGain = source.nGain;
            target.bRestoreDefault = source.bRestoreDefault;
            target.bEQEnabled = source.bEQEnabled;
            target.bModeEnabled = source.bModeEnabled;
            target.bAACEnabled = source.bAACEnabled;
            target.nTestToneVolume = source.nTestToneVolume;
            target.nSignalType = source.nSignalType;
            target.bLimitTemp = source.bLimitTemp;
        }

        /// <summary>
        /// The subset copy used with a group selected. It leaves filter, gain, delay, mode and EQ
        /// fields on the target unchanged.
        /// </summary>
        private void UpdateGroupStateModelProperties(DeviceStateModel target, DeviceStateModel source)
        {
            target.nInputLevel = source.nInputLevel;
            target.bMute = source.bMute;
            target.nTilt = source.nTilt;
            target.nAC = source.nAC;
            target.nTemperature = source.nTemperature;
            target.nFan = source.nFan;
            target.bLimit = source.bLimit;
            target.bSIG = source.bSIG;
            target.bCLIP = source.bCLIP;
            target.nSignalType = source.nSignalType;
            target.bLimitTemp = source.bLimitTemp;
        }

        /// <summary>
        /// 执行设备状态查询阶段中对EQ的更新
        /// </summary>
        /// <param name="message"></param>
        /// <param name="eQMainModel"></param>
        private async Task HandleEQQuery(CommMessage message, EQMainModel eQMainModel)
        {
            // The start time is recorded only when none of the four band flags is set, meaning the
            // first EQ reply since they were last all false.
            if (!eqUpdated1 && !eqUpdated2 && !eqUpdated3 && !eqUpdated4)                            // 每次进入第一次重新记录时间
            {
                _eqQueryStartTime = DateTime.Now;
            }

            // Parsing runs on a pool thread. It returns the coefficient list together with the
            // band number, 1 to 4, that picks the table.
            var result = await Task.Run(() =>
            {
                // 在后台线程中执行数据解析
                var result = DYBLEQParameter.GetIIRHPF_LPF(message);

                // 判断是哪个 EQ 表并更新UI （注意：线程安全需要在Dispatcher中更新）
                var band = result.band;
                return (result.list, band);
            });

            // 切换回UI线程更新控件(界面线程中执行数据更新)
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Takes the parsed coefficients and the band number from the background parse.
                var (items, bands) = result;

                // The reply's two band records go into the device's EQ model (bands 2n-1 and 2n).
                if (bands >= 1 && bands <= 4)
                {
                    // Band number n fills bands 2n-1 and 2n. Example: n = 3 starts at band 5, and
                    // nBandNo 5 and 6 index lstInputBand[4] and [5].
                    foreach (var parsed in ParseEQStateData(message, bands * 2 - 1))
                    {
                        var band = eQMainModel.lstInputBand[parsed.nBandNo - 1];
                        (band.bBypass, band.nBandType, band.dFreq, band.dQ, band.nSlpoe, band.dGain) =
                            (parsed.bBypass, parsed.nBandType, parsed.dFreq, parsed.dQ, parsed.nSlpoe, parsed.dGain);
                    }
                    // The biquads are recomputed once, after both bands' fields have been written.
                    eQMainModel.UpdateBiquad();
                }

                // Each band number sets its own flag, so eqUpdated1 to eqUpdated4 together show
                // which tables have arrived. Coefficients are written in non-TCP mode, the only
                // mode in which this step calls the method.
                switch (bands)
                {
                    case 1:
                        // 高通 EQ系数
                        eqUpdated1 = true;
                        if (CCommonInfo.communicationMode != CommunicationMode.TCP)
                        {
                            // items[0] to items[7] are read by position, so the parsed list needs
                            // at least eight entries. items[7] becomes a bool through
                            // Convert.ToBoolean: 0.0 gives false and any other value gives true.
                            eQMainModel.szHPFA1(items[0].fAxis.ToString());
                            eQMainModel.szHPFA2(items[1].fAxis.ToString());
                            eQMainModel.szHPFA3(items[2].fAxis.ToString());
                            eQMainModel.nHPF(items[3].fAxis.ToString());
                            eQMainModel.szHPFB0(items[4].fAxis.ToString());
                            eQMainModel.szHPFB1(items[5].fAxis.ToString());
                            eQMainModel.szHPFB2(items[6].fAxis.ToString());
                            eQMainModel.bHPF(Convert.ToBoolean(items[7].fAxis));
                        }
                        break;
                    // Band numbers 2, 3 and 4 all write the same LPF setters. The LPF fields hold
                    // whichever of these replies was handled last.
                    case 2:
                        eqUpdated2 = true;
                        if (CCommonInfo.communicationMode != CommunicationMode.TCP)
                        {
                            eQMainModel.szLPFA1(items[0].fAxis.ToString());
                            eQMainModel.szLPFA2(items[1].fAxis.ToString());
                            eQMainModel.szLPFA3(items[2].fAxis.ToString());
                            eQMainModel.nLPF(items[3].fAxis.ToString());
                            eQMainModel.szLPFB0(items[4].fAxis.ToString());
                            eQMainModel.szLPFB1(items[5].fAxis.ToString());
                            eQMainModel.szLPFB2(items[6].fAxis.ToString());
                            eQMainModel.bLPF(Convert.ToBoolean(items[7].fAxis));
                        }
                        break;
                    case 3:
                        eqUpdated3 = true;
                        if (CCommonInfo.communicationMode != CommunicationMode.TCP)
                        {
                            eQMainModel.szLPFA1(items[0].fAxis.ToString());
                            eQMainModel.szLPFA2(items[1].fAxis.ToString());
                            eQMainModel.szLPFA3(items[2].fAxis.ToString());
                            eQMainModel.nLPF(items[3].fAxis.ToString());
                            eQMainModel.szLPFB0(items[4].fAxis.ToString());
                            eQMainModel.szLPFB1(items[5].fAxis.ToString());
                            eQMainModel.szLPFB2(items[6].fAxis.ToString());
                            eQMainModel.bLPF(Convert.ToBoolean(items[7].fAxis));
                        }
                        break;
                    case 4:
                        eqUpdated4 = true;

                        if (CCommonInfo.communicationMode != CommunicationMode.TCP)
                        {
                            eQMainModel.szLPFA1(items[0].fAxis.ToString());
                            eQMainModel.szLPFA2(items[1].fAxis.ToString());
                            eQMainModel.szLPFA3(items[2].fAxis.ToString());
                            eQMainModel.nLPF(items[3].fAxis.ToString());
                            eQMainModel.szLPFB0(items[4].fAxis.ToString());
                            eQMainModel.szLPFB1(items[5].fAxis.ToString());
                            eQMainModel.szLPFB2(items[6].fAxis.ToString());
                            eQMainModel.bLPF(Convert.ToBoolean(items[7].fAxis));
                        }
                        break;
                }
            });
        }
        #endregion 主程序接收到数据逻辑处理

        #region 主界面数据处理
        /// <summary>
        /// 更新UI
        /// </summary>
        /// <param name="step">当前步骤</param>
        private async Task UpdateUI(MAINSTEP step)
        {
            // Only the discovery step updates the screen. Every other step returns without
            // touching the dispatcher.
            if (step == MAINSTEP.FINDING)
            {// 更新进度显示
                // Runs on this window's dispatcher, and the caller waits for it. The list count is
                // read under _deviceAccessLock.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    int nDeviceCount;
                    lock (_deviceAccessLock)
                    {
                        // TCP mode counts lstTCPFindDevices. Other modes count lstFindDevices, the
                        // list HandleDeviceFinding fills.
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            nDeviceCount = CCommonInfo.lstTCPFindDevices.Count;
                        }
                        else
                        {
                            nDeviceCount = CCommonInfo.lstFindDevices.Count;
                        }
                    }
                    // Passes false as a progress update. TCPFindDeviceAsync's finally block passes
                    // true when the search ends.
                    MainFindStepChanged?.Invoke(nDeviceCount, false);
                });
            }
        }
        #endregion 主界面数据处理
    }
}
