/*
 * Runs a firmware upgrade over a shared long-lived TCP connection for up to 15 selected online
 * devices, each moving through its own handshake and packet exchange. The connection's
 * MessageReceived handler pushes replies into a bounded channel. One background loop consumes that
 * channel, and about every 500 ms it also resends unanswered start commands and forces timed-out
 * cancels. Each reply is routed by the device's DeviceUpdateStep to the next send method, and
 * Progress doubles as a status code (-1 ready, 100 done, -2 cancelled, -9 failed). A one-second UI
 * timer watches the window-wide UpdateStep, so the upgrade start and the final summary dialog run
 * on the UI thread. SetFirmware marks the matching devices and enables the start button, and the
 * start click then sets STARTUPGRADE for the timer to act on.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MELVILIX.BLService;
using static MELVILIX.BLService.FirmwareParser;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;

namespace TNetManager
{
    /// <summary>
    /// SysTCPUpdating.xaml 的交互逻辑
    /// </summary>
    public partial class SysTCPUpdating : Window
    {
        /// <summary>
        /// Window-wide phase, separate from each device's TCPDeviceUpdateStep. timer1_Tick acts
        /// only on STARTUPGRADE and UPGRADECOMPLETE, which lets background code ask for UI work
        /// just by setting this field.
        /// </summary>
        private enum UpdateStep
        {
            IDE = 0,
            LOADINGFIRMWARE = 1,
            FIRMWAREUPLOAD = 2,
            STARTUPGRADE = 3,
            UPGRADING = 4,
            UPGRADECOMPLETE = 5,
            UPGRADEFAILED = 6,
            UPGRADECANCELLED = 7, // 取消
        }
        /// <summary>
        /// Checked in StartUpgrade_Click before anything is sent; with 16 devices selected a notice
        /// is shown and nothing starts.
        /// </summary>
        private const int MAX_UPGRADE_DEVICE_COUNT = 15;
        /// <summary>
        /// When true, sent and received firmware-upgrade messages are appended to the on-screen
        /// log; btnListen_Click toggles it.
        /// </summary>
        private bool bListen = false;
        /// <summary>
        /// Makes Dispose run its shutdown only once, even if it is called again.
        /// </summary>
        private bool _disposed;
        UpdateViewModel viewModel;
        /// <summary>
        /// Written by CheckUpgradeFinish on the background loop and by UI handlers, and read by the
        /// one-second timer.
        /// </summary>
        private UpdateStep updateStep = UpdateStep.IDE;
        private System.Windows.Threading.DispatcherTimer timer;
        public ICommand CancelClickCommand { get; set; }

        /// <summary>
        /// Bound to logListView in MainWindow_Loaded and filled through Dispatcher.Invoke, because
        /// the messages arrive off the UI thread.
        /// </summary>
        ObservableCollection<TCPCommMessage> lstLogMessages = new ObservableCollection<TCPCommMessage>();

        /// <summary>
        /// MinValue makes the first pass of CheckUpdateAsync run the resend check at once.
        /// </summary>
        private DateTime lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// Queue between the connection's MessageReceived event and the CheckUpdateAsync consumer,
        /// so replies are handled one at a time in arrival order on a single thread.
        /// </summary>
        private readonly Channel<TCPCommMessage> _responseChannel;
        private readonly ChannelWriter<TCPCommMessage> _responseWriter;
        private readonly ChannelReader<TCPCommMessage> _responseReader;
        private readonly CancellationTokenSource _checkCts;
        /// <summary>
        /// Assigned once by StartUpgrade with ??=, so a second upgrade in the same window reuses
        /// the running loop instead of adding another reader to a single-reader channel.
        /// </summary>
        private Task checkUpdateTask;
        public SysTCPUpdating()
        {
            InitializeComponent();
            this.viewModel = new UpdateViewModel();
            this.DataContext = viewModel;
            // The collection exists before LoadDeviceUpdateData fills it, and the ItemsControl is
            // bound to it directly.
            viewModel.UpdateDevices = new ObservableCollection<DeviceUpdateModel>();
            this.DevicesItemsControl.ItemsSource = viewModel.UpdateDevices;
            // Runs in the constructor, so the list shows only the devices that are online when the
            // window is created.
            LoadDeviceUpdateData();
            this.Loaded += MainWindow_Loaded;
            this.Unloaded += Window_Unloaded;



            // 创建响应队列
            var channelOptions = new BoundedChannelOptions(2000) // 队列容量
            {
                FullMode = BoundedChannelFullMode.Wait, // 队列满时等待
                SingleReader = true, // 单消费者
                SingleWriter = false // 多生产者
            };

            // SingleReader matches the one CheckUpdateAsync loop, while several event threads may
            // write.
            _responseChannel = Channel.CreateBounded<TCPCommMessage>(channelOptions);
            _responseWriter = _responseChannel.Writer;
            _responseReader = _responseChannel.Reader;
            // Only StopUpgradeCheck cancels this token. StartUpgrade does not start the loop again
            // afterwards, because checkUpdateTask stays set.
            _checkCts = new CancellationTokenSource();
            // RelayCommand passes its command parameter to CancelClick as the device row to
            // cancel.
            CancelClickCommand = new RelayCommand<DeviceUpdateModel>(CancelClick);
        }
        /// <summary>
        /// Only flags the cancel and restarts the device's clock. The cancel frame itself goes out
        /// on the device's next data ACK, the ACK after it confirms the cancel, and
        /// CheckAndResendStartUpgradeCommand marks it cancelled if 8 s pass without that.
        /// </summary>
        private void CancelClick(DeviceUpdateModel model)
        {
            string message = $"Are you sure you want to cancel the upgrade?";
            var win = new SysConfirmWin("Alarm", message, true, true, true);
            if (win.ShowDialog() == true)
            {
                model.dtStartTime = DateTime.Now;
                model.bUserCancel = true;
            }
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded, so the shared connection manager stops
            // calling into this window once it is gone.
            CCommonInfo.TcpLongManager.MessageReceived += TcpLongManager_MessageReceived;
            CCommonInfo.TcpLongManager.StatusChanged += TcpLongManager_StatusChanged;
            CCommonInfo.TcpLongManager.Error += TcpLongManager_Error;
            CCommonInfo.TcpLongManager.MessageSent += TcpLongManager_MessageSent;
            // A DispatcherTimer ticks on the UI thread, which is why timer1_Tick can open dialogs
            // and enable buttons directly.
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += timer1_Tick;
            timer.Start();
            logListView.ItemsSource = lstLogMessages;
        }
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            CCommonInfo.TcpLongManager.MessageReceived -= TcpLongManager_MessageReceived;
            CCommonInfo.TcpLongManager.StatusChanged -= TcpLongManager_StatusChanged;
            CCommonInfo.TcpLongManager.Error -= TcpLongManager_Error;
            CCommonInfo.TcpLongManager.MessageSent -= TcpLongManager_MessageSent;
            timer.Stop();
            timer.Tick -= timer1_Tick;
            // Ends the background check loop after the events are unsubscribed, so no more replies
            // are queued or handled.
            this.Dispose();
        }
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Polled once per second; values not handled here need no action from the timer.
            switch (updateStep)
            {
                case UpdateStep.STARTUPGRADE:
                    // 启动固件升级
                    updateStep = UpdateStep.UPGRADING;
                    StartUpgrade(); // 启动升级流程
                    break;
                case UpdateStep.UPGRADECOMPLETE:
                    // Reset to IDE before the modal dialog opens. Ticks keep firing while
                    // ShowDialog runs its message loop and would otherwise open the summary again.
                    updateStep = UpdateStep.IDE;
                    RefreshFinishState();
                    break;
                case UpdateStep.IDE:
                case UpdateStep.LOADINGFIRMWARE:
                case UpdateStep.FIRMWAREUPLOAD:
                case UpdateStep.UPGRADING:
                    break;
            }
        }

        /// <summary>
        /// Progress 100 means success, -2 cancelled and -9 failed; only selected devices are counted.
        /// </summary>
        private void RefreshFinishState()
        {

            StringBuilder returnmessage = new StringBuilder();
            // One variable is reused for the three counts. For example, 5 selected devices at 100,
            // 100, 100, -2 and -9 give "successed：3; Cancelled：1; Failed：1;" followed by the
            // restart note.
            int successCount = viewModel.UpdateDevices.Count(p => p.Progress == 100 && p.IsSelected);
           
            returnmessage.Append($"Upgrade completed，successed：{successCount};");
            successCount = viewModel.UpdateDevices.Count(p => p.Progress == -2 && p.IsSelected);
            if (successCount > 0)
            {
                returnmessage.Append($" Cancelled：{successCount};");
            }
            successCount = viewModel.UpdateDevices.Count(p => p.Progress == -9 && p.IsSelected);
            if (successCount > 0)
            {
                returnmessage.Append($" Failed：{successCount};");
            }
            returnmessage.Append(" The device is restarting; you can continue upgrading other devices.");
            var win = new SysConfirmWin("Notification", returnmessage.ToString(), true);
            win.ShowDialog();
            // Clearing the selection keeps finished devices out of the next run. Loading firmware
            // again re-selects matching devices whose Progress is not 100.
            this.btnSelectFirmware.IsEnabled = true;
            UnCheckAll();
        }
        /// <summary>
        /// 启动固件升级流程
        /// </summary>
        private void StartUpgrade()
        {
            // 检查升级完成: one loop for the window's life, since the response channel has a single reader
            checkUpdateTask ??= Task.Run(async () => await CheckUpdateAsync());

            // 遍历所有选择的设备，启动升级
            List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();
            // ToList snapshots the selected devices. The async lambda has no await, so each body
            // finishes inside ForEach and the command list is complete before the count check
            // below.
            viewModel.UpdateDevices.Where(d => d.IsSelected).ToList().ForEach(async updatedevice =>
            {
                updatedevice.DeviceUpdateStep = TCPDeviceUpdateStep.StartUpgradeING;//设备更新中
                // 0.1 marks started but not yet accepted; the accepted start reply sets 1.
                updatedevice.Progress = 0.1;
                // The packet index and cancel flag are reset so the run starts from packet 0 with
                // no pending cancel.
                updatedevice.nPackNumIndex = 0;
                updatedevice.bUserCancel = false;
                // Starts the 1 s window after which CheckAndResendStartUpgradeCommand sends this
                // start command again.
                updatedevice.dtStartTime = DateTime.Now;
                // Enum.Parse throws if DeviceType is not a DeviceType member name.
                DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), updatedevice.DeviceType);

                // 文件传送开始命令（不同设备发送不同）
                byte[] cmdData = new byte[] { (byte)FirmwareFileSendStartStatus.Start };
                tcpDeviceCommands.Add(new DeviceCommandInfo
                {
                    DeviceId = (ushort)updatedevice.ID,
                    PacketType = PacketType.FIRMWAREUPGRADE,
                    CmdType = (byte)FirmwareUpgradeCmdType.FirmwareFileSendStart,
                    CmdData = cmdData,
                    IPDestination = updatedevice.szIPAddress,
                });
            });
            // 发送固件升级命令到设备
            if (tcpDeviceCommands.Count > 0)
            {
                // One batch carries the start command for every selected device.
                CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
            }
        }

        /// <summary>
        /// Called once a device accepts the start command. It sends the start-again command and
        /// puts the device in StartUpgradeAgain, where the background check resends it each second
        /// until the device's handshake reply moves it on.
        /// </summary>
        private void SendStartAgain(DeviceUpdateModel updateDevice)
        {
            if (updateDevice == null) return;
            DeviceUpdateModel currentDevice = updateDevice;
            currentDevice.DeviceUpdateStep = TCPDeviceUpdateStep.StartUpgradeAgain;//设备更新中
            currentDevice.Progress = 1;
            // Restarting the clock delays the first resend by a full second.
            currentDevice.dtStartTime = DateTime.Now;
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);

            // 文件传送开始命令（不同设备发送不同）
            byte[] cmdData = new byte[] { (byte)FirmwareFileStartAgainStatus.StartAgain };
            CCommonInfo.TcpLongManager.SendDeviceCommand((ushort)currentDevice.ID,
                 PacketType.FIRMWAREUPGRADE,
                (byte)FirmwareUpgradeCmdType.FirmwareFileStartAgain
                , cmdData,
                currentDevice.szIPAddress);
        }
        /// <summary>
        /// Queues the cancel command twice in one batch and moves the device to UpgradeCancel,
        /// where its next ACK sets Progress to -2.
        /// </summary>
        private void SendCancel(DeviceUpdateModel updateDevice)
        {
            if (updateDevice == null) return;
            List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();

            DeviceUpdateModel currentDevice = updateDevice;
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);
            byte[] cmdData = new byte[] { (byte)FirmwareProgressCancelStatus.Cancel };
            for (int i = 0; i < 2; i++)
            {
                tcpDeviceCommands.Add(new DeviceCommandInfo
                {
                    DeviceId = (ushort)currentDevice.ID,
                    PacketType = PacketType.FIRMWAREUPGRADE,
                    CmdType = (byte)FirmwareUpgradeCmdType.FirmwareProgressCancel,
                    CmdData = cmdData,
                    IPDestination = currentDevice.szIPAddress,
                });
            }

            // Commands go out only in TCP mode, but the step below changes in either mode.
            if (tcpDeviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
            }
            currentDevice.DeviceUpdateStep = TCPDeviceUpdateStep.UpgradeCancel;//设备更新中
        }
        /*发送文件开始数据帧*/
        private void SendStartFrame(DeviceUpdateModel updateDevice)
        {
            // Builds the opening 128-byte block frame, sent when the device answers with a
            // handshake.
            DeviceUpdateModel currentDevice = updateDevice;

            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);
            List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();
            var firmwareData = FirmwareParser.CalculateAlignedFirmwareSize(currentDevice.TcpFirmwareInfo.FileData);
            //xmodelCRC校验
            byte[] paddedPacket = new byte[128];
            // Up to the first 4 bytes of the aligned-size result are copied into an otherwise zero
            // 128-byte block; a shorter result leaves the rest zero.
            Array.Copy(firmwareData, 0, paddedPacket, 0, Math.Min(firmwareData.Length, 4));
            byte[] crc = FirmwareParser.Crc16Modbus(paddedPacket);

            // 133-byte frame: 0x01, block number 0x00, its complement 0xff, the 128-byte block,
            // then the two CRC bytes in the order Crc16Modbus returns them.
            byte[] cmdData = new byte[133];
            int nSendPos = 0;
            cmdData[nSendPos++] = 0x01;
            cmdData[nSendPos++] = 0x00;
            cmdData[nSendPos++] = 0xff;
            Array.Copy(paddedPacket, 0, cmdData, nSendPos, 128);
            nSendPos += 128;
            cmdData[nSendPos++] = crc[0];
            cmdData[nSendPos++] = crc[1];



            tcpDeviceCommands.Add(new DeviceCommandInfo
            {
                DeviceId = (ushort)currentDevice.ID,
                PacketType = PacketType.FIRMWAREUPGRADE,
                CmdType = (byte)FirmwareUpgradeCmdType.FirmwareDataTransfer,
                CmdData = cmdData,
                IPDestination = currentDevice.szIPAddress,
            });
            // 发送固件升级命令到设备
            if (tcpDeviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
            }
            // The device's next ACK in this step makes HandleFirmwareFileSendResponse send packet
            // nPackNumIndex, which StartUpgrade set to 0.
            currentDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendStartFrameFinish;//设备更新中
        }

        /// <summary>
        /// 发送数据帧
        /// </summary>
        /// <param name="updateDevice"></param>
        private void SendDataFrame(DeviceUpdateModel updateDevice)
        {
            List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();

            DeviceUpdateModel currentDevice = updateDevice;
            var firmwareData = currentDevice.TcpFirmwareInfo;

            // File bytes 2 and 3, read big-endian, give the offset where the payload starts. For
            // example, 0x01,0x00 gives 256, so packet 0 covers file bytes 256 to 1279.
            var startVersionAddr = firmwareData.FileData[2] << 8 | firmwareData.FileData[3];

            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);
            // 文件传送数据命令
            int nTotalPacketCount = currentDevice.nTotalPacketCount;
            int nCurrPacket = updateDevice.nPackNumIndex;
            // Once the index reaches the total, nothing is sent and the step is left as it was.
            if (nCurrPacket < nTotalPacketCount)
            {
                // Progress is scaled to 99 so that 100 stays reserved for the end-frame ACK. With
                // 40 packets, packet 0 gives round(2.475) = 2 and packet 39 gives 99; the clamp
                // keeps the value at least 1.
                double percent = ((double)(nCurrPacket + 1) / nTotalPacketCount) * 99;
                currentDevice.Progress = Math.Max(1, Math.Min(100, (int)Math.Round(percent)));
                int origDataLen = 1024;
                int dataOffset = startVersionAddr + nCurrPacket * origDataLen;
                // The last packet may be short, and the rest of its 1024-byte buffer stays zero.
                // If the offset is past the end of the file, the length is zero or less and the
                // method returns without sending or changing the step.
                int copyLen = Math.Min(origDataLen, firmwareData.FileData.Length - dataOffset);
                if (copyLen <= 0)
                {
                    return; // 跳出数据帧
                }
                byte[] origData = new byte[origDataLen];
                Array.Copy(firmwareData.FileData, dataOffset, origData, 0, copyLen);
                // Sequence numbers run from 1 to 254 and wrap: packet 0 is 1, packet 253 is 254
                // and packet 254 is 1 again. The next byte is 255 minus the sequence number.
                byte seq = (byte)((nCurrPacket % 254) + 1);
                byte ones_complement = (byte)(255 - seq);
                // The CRC covers only the 1024 data bytes, not the three header bytes.
                byte[] crc = FirmwareParser.Crc16Modbus(origData);

                int pos = 0;
                // 1029 bytes: 0x02, sequence, complement, 1024 data bytes and 2 CRC bytes.
                byte[] datacrc = new byte[1029];

                datacrc[pos++] = 0x02;
                datacrc[pos++] = seq;
                datacrc[pos++] = ones_complement;
                Array.Copy(origData, 0, datacrc, pos, 1024);
                pos += 1024;
                Array.Copy(crc, 0, datacrc, pos, 2);

                int totalLen = datacrc.Length;
                // The frame is split into 250-byte pieces sent as separate commands in one batch:
                // ceil(1029 / 250) = 5 pieces of 250, 250, 250, 250 and 29 bytes.
                int fragmentSize = 250;
                int fragmentCount = (int)Math.Ceiling((double)totalLen / fragmentSize);

                for (int i = 0; i < fragmentCount; i++)
                {
                    int currentFragmentSize = Math.Min(fragmentSize, totalLen - i * fragmentSize);
                    byte[] cmdfrag = new byte[currentFragmentSize];

                    Array.Copy(datacrc, i * fragmentSize, cmdfrag, 0, currentFragmentSize);
                    tcpDeviceCommands.Add(new DeviceCommandInfo
                    {
                        DeviceId = (ushort)currentDevice.ID,
                        PacketType = PacketType.FIRMWAREUPGRADE,
                        CmdType = (byte)FirmwareUpgradeCmdType.FirmwareDataTransfer,
                        CmdData = cmdfrag,
                        IPDestination = currentDevice.szIPAddress,
                    });
                }
                // 发送固件升级命令到设备
                if (tcpDeviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
                {
                    CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
                }
                // The device then answers with an ACK to move to the next packet, or a NAK that
                // makes the handler resend this one.
                currentDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendDataEND;//设备更新中
            }
        }
        /// <summary>
        /// 发送结束EOT
        /// </summary>
        /// <param name="updateDevice"></param>
        private async void SendEndEOT(DeviceUpdateModel updateDevice)
        {
            // Declared async but has no await, so it runs synchronously like the other senders. It
            // sends the single EOT byte as a data-transfer command, and the device is then
            // expected to answer with a NAK.
            DeviceUpdateModel currentDevice = updateDevice;
            currentDevice.Progress = 99;
            viewModel.IsUpgrading = true;
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);

            byte[] cmdData = new byte[] { (byte)FirmwareFileSendEndStatus.EOT };
            CCommonInfo.TcpLongManager.SendDeviceCommand((ushort)currentDevice.ID,
                    PacketType.FIRMWAREUPGRADE,
                  (byte)FirmwareUpgradeCmdType.FirmwareDataTransfer
                    , cmdData,
                    currentDevice.szIPAddress);
            updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendDataFINISH;//设备更新中
        }
        /// <summary>
        /// 发送结尾数据帧
        /// </summary>
        /// <param name="updateDevice"></param>
        private void SendEndFrame(DeviceUpdateModel updateDevice)
        {
            DeviceUpdateModel currentDevice = updateDevice;
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), currentDevice.DeviceType);
            List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();

            byte[] paddedPacket = new byte[128];
            // The payload length is the file size minus the start offset. For example, a
            // 3,256-byte file starting at 256 has 3000 bytes, padded to 3072, the same 1024-byte
            // multiple the data packets covered.
            int startVersionAddr = currentDevice.TcpFirmwareInfo.FileData[2] << 8 | currentDevice.TcpFirmwareInfo.FileData[3];
            int version_len = currentDevice.TcpFirmwareInfo.FileData.Length - startVersionAddr;
            byte[] versionData = new byte[version_len];
            Array.Copy(currentDevice.TcpFirmwareInfo.FileData, startVersionAddr, versionData, 0, version_len);
            int padded_len = ((version_len + 1023) / 1024) * 1024;
            byte[] version_1k_Data = new byte[padded_len];
            Array.Copy(versionData, 0, version_1k_Data, 0, version_len);
            // The CRC of the zero-padded payload goes into the last two bytes of an otherwise zero
            // 128-byte block, and the block then gets its own CRC.
            byte[] crc = FirmwareParser.Crc16Modbus(version_1k_Data);
            paddedPacket[126] = crc[0];
            paddedPacket[127] = crc[1];
            byte[] crc128 = FirmwareParser.Crc16Modbus(paddedPacket);

            byte[] cmdData = new byte[133];
            int nSendPos = 0;
            cmdData[nSendPos++] = 0x01;
            // The block number is one past the index, cut to a byte. With 40 packets the NAK
            // handler has already raised the index from 39 to 40, so the block number is 41 and
            // its complement 214.
            byte packet_next = (byte)(currentDevice.nPackNumIndex + 1);
            cmdData[nSendPos++] = packet_next;
            cmdData[nSendPos++] = (byte)(0xff - packet_next);
            Array.Copy(paddedPacket, 0, cmdData, nSendPos, 128);
            nSendPos += 128;
            cmdData[nSendPos++] = crc128[0];
            cmdData[nSendPos++] = crc128[1];



            tcpDeviceCommands.Add(new DeviceCommandInfo
            {
                DeviceId = (ushort)currentDevice.ID,
                PacketType = PacketType.FIRMWAREUPGRADE,
                CmdType = (byte)FirmwareUpgradeCmdType.FirmwareDataTransfer,
                CmdData = cmdData,
                IPDestination = currentDevice.szIPAddress,
            });
            // 发送固件升级命令到设备
            if (tcpDeviceCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
            }
            // The device's ACK in this step sets Progress to 100 and completes the device.
            currentDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendEndFrameFinish;//设备更新中

        }

        /// <summary>
        /// 检查单片机是否存在文件传送完成
        /// </summary>
        private async Task CheckUpdateAsync()
        {
            try
            {
                // Runs on a thread-pool thread. Each pass runs the resend and timeout check if 500
                // ms have passed, waits up to 500 ms for replies, then drains the queue.
                while (!_checkCts.Token.IsCancellationRequested)
                {
                    // 检查是否需要重新发送
                    if ((DateTime.Now - lastCheckTime).TotalMilliseconds > 500)
                    {
                        // 检测升级命令重新发
                        CheckAndResendStartUpgradeCommand();
                        lastCheckTime = DateTime.Now;
                    }
                    // 等待队列消息, no longer than until the next check, so resends and the cancel
                    // timeout also run while the devices are silent
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(_checkCts.Token);
                    waitCts.CancelAfter(500);
                    // The filter swallows only the 500 ms wait timeout. A cancel of _checkCts
                    // escapes to the outer catch and ends the loop.
                    try
                    {
                        // Returns false only after StopUpgradeCheck has completed the writer and
                        // the queue is empty, which ends the loop.
                        if (!await _responseReader.WaitToReadAsync(waitCts.Token))
                            break;
                    }
                    catch (OperationCanceledException) when (!_checkCts.IsCancellationRequested)
                    {
                        continue;
                    }

                    // 批量处理多个消息
                    while (_responseReader.TryRead(out var message))
                    {
                        // Replies and the resend check both run on this one thread, so the device
                        // state changes they make never interleave with each other.
                        ProcessReceivedMessage(message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// 检测超时命令重新发送
        /// </summary>
        private void CheckAndResendStartUpgradeCommand()
        {
            // Three separate scans over the selected devices. Each scan resets dtStartTime on the
            // devices it acts on, so each command is resent about once per second.
            try
            {
                // 检查文件传送开始请求后超时
                List<DeviceUpdateModel> timeoutDevices = viewModel.UpdateDevices.Where(d =>
                {
                    if (d.IsSelected)
                    {
                        // A device still in StartUpgradeING after more than a second has not
                        // answered the start command, so the command is sent again.
                        if (d.DeviceUpdateStep == TCPDeviceUpdateStep.StartUpgradeING)
                        {
                            // Devices without a start time are skipped.
                            if (d.dtStartTime != null)
                                return (DateTime.Now - d.dtStartTime.Value).TotalSeconds > 1;
                        }
                    }
                    return false;
                }).ToList();
                if (timeoutDevices.Any())
                {
                    List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();
                    foreach (var updateDevice in timeoutDevices)
                    {
                        updateDevice.dtStartTime = DateTime.Now;
                        byte[] cmdData = new byte[] { (byte)FirmwareFileSendStartStatus.Start };
                        tcpDeviceCommands.Add(new DeviceCommandInfo
                        {
                            DeviceId = (ushort)updateDevice.ID,
                            PacketType = PacketType.FIRMWAREUPGRADE,
                            CmdType = (byte)FirmwareUpgradeCmdType.FirmwareFileSendStart,
                            CmdData = cmdData,
                            IPDestination = updateDevice.szIPAddress,
                        });
                    }
                    if (tcpDeviceCommands.Count > 0)
                        CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
                }

                //去发文件中在执行重新发送之前查询，去查询是否要发送的固件大文件
                timeoutDevices = viewModel.UpdateDevices.Where(d =>
                {
                    if (d.IsSelected)
                    {
                        // The same one-second rule applies to the start-again command while the
                        // device waits for its handshake.
                        if (d.DeviceUpdateStep == TCPDeviceUpdateStep.StartUpgradeAgain)
                        {
                            if (d.dtStartTime != null)
                                return (DateTime.Now - d.dtStartTime.Value).TotalSeconds > 1;
                        }
                    }
                    return false;
                }).ToList();
                if (timeoutDevices.Any())
                {
                    List<DeviceCommandInfo> tcpDeviceCommands = new List<DeviceCommandInfo>();
                    foreach (var updateDevice in timeoutDevices)
                    {
                        updateDevice.dtStartTime = DateTime.Now;
                        byte[] cmdData = new byte[] { (byte)FirmwareFileStartAgainStatus.StartAgain };
                        tcpDeviceCommands.Add(new DeviceCommandInfo
                        {
                            DeviceId = (ushort)updateDevice.ID,
                            PacketType = PacketType.FIRMWAREUPGRADE,
                            CmdType = (byte)FirmwareUpgradeCmdType.FirmwareFileStartAgain,
                            CmdData = cmdData,
                            IPDestination = updateDevice.szIPAddress,
                        });
                    }
                    if (tcpDeviceCommands.Count > 0)
                        CCommonInfo.TcpLongManager.SendFirmwareUpgradeCommands(tcpDeviceCommands);
                }
                // 查询用户取消的结果
                timeoutDevices = viewModel.UpdateDevices.Where(d =>
                {
                    // Devices already at -2 had their cancel confirmed by an ACK. The 8 s counts
                    // from CancelClick's reset of dtStartTime, and the two resend scans above also
                    // reset it, so the countdown only runs out once a device has left those two
                    // steps.
                    if (d.IsSelected && d.bUserCancel)
                    {
                        // Not yet confirmed: the cancel frame is not sent, or not answered.
                        if (d.Progress != -2)
                        {
                            if (d.dtStartTime != null)
                                return (DateTime.Now - d.dtStartTime.Value).TotalSeconds > 8;
                        }
                    }
                    return false;
                }).ToList();
                // 存在超8s没有返回取消成功的结果则强行计算取消操作
                if (timeoutDevices.Any())
                {
                    // Forcing -2 lets CheckUpgradeFinish count the device as done.
                    foreach (var updateDevice in timeoutDevices)
                    {
                        updateDevice.Progress = -2;
                    }
                    // Called once for the whole batch; it may set UPGRADECOMPLETE for the timer to
                    // pick up.
                    CheckUpgradeFinish();
                }

            }
            catch (Exception ex)
            {
            }
        }
        private  void ProcessReceivedMessage(TCPCommMessage message)
        {
            try
            {
                // Replies from unselected devices or unknown IDs are dropped here and not logged.
                DeviceUpdateModel device = viewModel.UpdateDevices.FirstOrDefault(d => d.ID == message.DeviceId && d.IsSelected);
                if(device==null)
                    return;
                // 文件升级
                if (message.PacketType == PacketType.FIRMWAREUPGRADE)
                {
                    HandleFirmwareUpgradeMessage(device, message);
                }
                if (bListen)
                { 
                    // Invoke blocks this background loop until the UI thread has added the log
                    // entry.
                    Dispatcher.Invoke(() =>
                    {
                        if(message.PacketType == PacketType.FIRMWAREUPGRADE)
                        lstLogMessages.Add(message);
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 处理固件升级消息
        /// </summary>
        private void HandleFirmwareUpgradeMessage(DeviceUpdateModel updateDevice, TCPCommMessage message)
        {
            // Only the start reply and the acknowledge reply are acted on; other command types are
            // ignored.
            switch ((FirmwareUpgradeCmdType)message.CmdType)
            {
                case FirmwareUpgradeCmdType.FirmwareFileSendStart://发送大文件文件传送开始

                    HandleFirmwareFileSendStartResponse(updateDevice, message);
                    break;


                case FirmwareUpgradeCmdType.AcknowledgeReply:

                    HandleFirmwareFileSendResponse(updateDevice, message);
                    break;
            }
        }
        /// <summary>
        /// 大文件开始响应
        /// </summary>
        private void HandleFirmwareFileSendStartResponse(DeviceUpdateModel updateDevice, TCPCommMessage message)
        {
            // A first data byte of 0xff means the start command was accepted. Anything else,
            // including an empty reply, fails the device at -9.
            if (message.DataLen > 0 && message.Data[0] == 0xff)
            {
                updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.StartUpgradeACK;//设备更新中
                updateDevice.Progress = 1;
                SendStartAgain(updateDevice);
            }
            else
            {
                updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.DataError;//设备更新中
                updateDevice.Progress = -9;
                CheckUpgradeFinish();
            }
        }


        /// <summary>
        /// 文件回复
        /// </summary>
        private void HandleFirmwareFileSendResponse(DeviceUpdateModel updateDevice, TCPCommMessage message)
        {
            // The reply's first byte selects ACK, NAK or handshake, and the device's step selects
            // the action. The ifs below are not else-if, so their order matters: the
            // SendStartFrameFinish branch sets SendDataEND only after the SendDataEND check has
            // run, so one ACK sends at most one packet.
            if (message.DataLen > 0 && message.Data[0] == (byte)AcknowledgeReplyStatus.ACK)//ack 应答
            {
                if (updateDevice.DeviceUpdateStep == TCPDeviceUpdateStep.SendDataEND)//等待数据包确认
                {
                    //发送数据帧
                    if (updateDevice.bUserCancel)
                    {
                        SendCancel(updateDevice);
                        return; // the device's next ACK confirms the cancel
                    }
                    else if (updateDevice.nPackNumIndex < updateDevice.nTotalPacketCount - 1)
                    {
                        updateDevice.nPackNumIndex++;
                        updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendData;//发送数据
                        SendDataFrame(updateDevice);
                    }
                    else
                    {
                        updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendEOT;//发送结束EOT
                        SendEndEOT(updateDevice);
                    }
                }

                if (updateDevice.DeviceUpdateStep == TCPDeviceUpdateStep.SendStartFrameFinish)//等待开始响应
                {
                    //发起文件传送准备
                    updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendData;//发送数据
                    SendDataFrame(updateDevice);
                }
                if (updateDevice.DeviceUpdateStep == TCPDeviceUpdateStep.SendEndFrameFinish)//等待结尾响应
                {
                    updateDevice.Progress = 100;
                    updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.UpgradeComplete;//升级完成
                    CheckUpgradeFinish();
                }
                if (updateDevice.DeviceUpdateStep == TCPDeviceUpdateStep.UpgradeCancel)//升级取消
                {
                    updateDevice.Progress = -2;
                    CheckUpgradeFinish();
                }


            }
            else if (message.DataLen > 0 && message.Data[0] == (byte)AcknowledgeReplyStatus.NAK)//nak，没有应答
            {
                // After EOT the device is expected to answer with a NAK, and that NAK, not an ACK,
                // triggers the end frame.
                if (updateDevice.DeviceUpdateStep == TCPDeviceUpdateStep.SendDataFINISH)//等待EOT响应
                {
                    updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendEndFrame;//发送结尾数据帧
                    updateDevice.nPackNumIndex++;
                    SendEndFrame(updateDevice);
                }
                else
                {
                    // Any other NAK resends the current packet. When the index is in range,
                    // SendDataFrame overwrites the -9 and DataError with the packet's progress and
                    // SendDataEND.
                    updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.DataError;//升级数据失败
                    updateDevice.Progress = -9;
                    SendDataFrame(updateDevice);
                }


            }
            else if (message.DataLen > 0 && message.Data[0] == (byte)AcknowledgeReplyStatus.HandShake)
            {
                //发起文件传送准备
                updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.SendStartFrame;//发送开始数据帧
                // A handshake, expected after the start-again command, opens the frame exchange
                // with the 128-byte start frame.
                updateDevice.Progress = 2;
                SendStartFrame(updateDevice);
            }
            else
            {
                // An empty reply or an unknown first byte fails the device.
                updateDevice.DeviceUpdateStep = TCPDeviceUpdateStep.DataError;//升级数据失败
                updateDevice.Progress = -9;
                CheckUpgradeFinish();
            }
        }

        /// <summary>
        /// 检查是否升级完成
        /// </summary>
        private void CheckUpgradeFinish()
        {
            // Only sets the phase; timer1_Tick shows the result on the UI thread. For example, 3
            // selected devices at 100, -9 and 40 give 2 of 3, so nothing happens until the third
            // one ends.
            bool bUpgradeFinish = false;
            // 检查是否所有设备都完成升级: upgraded (100), cancelled (-2) or failed (-9)
            int fcount = viewModel.UpdateDevices.Count(p => (p.Progress == -2 || p.Progress == 100 || p.Progress == -9) && p.IsSelected);
            // With no finished or no selected devices, fcount is 0 and the phase is not changed.
            if (fcount > 0)
            {
                int allcount = viewModel.UpdateDevices.Count(p => p.IsSelected);
                if (fcount == allcount)
                {
                    // 所有设备升级完成
                    bUpgradeFinish = true;
                }
            }
            if (!bUpgradeFinish) return;
            updateStep = UpdateStep.UPGRADECOMPLETE; // 设置升级完成状态
        }

        private void TcpLongManager_StatusChanged(object? sender, CommStatusChangedEventArgs e)
        {

        }
        private void TcpLongManager_MessageReceived(object? sender, TCPCommMessage e)
        {
            // TryWrite never blocks the connection's event thread. If 2000 messages are already
            // queued it returns false and this reply is not queued.
            _responseWriter.TryWrite(e);
        }
        private void TcpLongManager_MessageSent(object? sender, TCPCommMessage e)
        {
            // Sent messages are logged from the sending thread through the dispatcher; they do not
            // pass through the channel.
            if (bListen)
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.PacketType == PacketType.FIRMWAREUPGRADE)
                        lstLogMessages.Add(e);
                });
            }
        }

        private void TcpLongManager_Error(object? sender, CommErrorEventArgs e)
        {

        }

        /// <summary>
        /// 加载设备升级数据
        /// </summary>
        private void LoadDeviceUpdateData()
        {
            // 获取本地IP地址列表（从已查找到的设备中获取）
            var allDevices = CCommonInfo.lstTCPFindDevices;

            // Only online devices are listed, ordered by device name in descending order.
            foreach (var device in CCommonInfo.lstDevices.OrderByDescending(p => p.szDeviceName))
            {
                if (device.bOnline)
                {
                    // 查找对应的TCPFindDevice以获取完整信息
                    var tcpDevice = CCommonInfo.lstTCPFindDevices.FirstOrDefault(p => p.DeviceId == device.nDeviceID);
                    // The current version comes from the discovery list matched by ID; with no
                    // match it stays null.
                    string currentFirmware = tcpDevice?.szFirmwareVersion;
                    viewModel.UpdateDevices.Add(new DeviceUpdateModel
                    {
                        ID = device.nDeviceID!.Value,
                        DeviceType = device.szDeviceName,
                        DeviceTypeShow = device.szDeviceNameShow,
                        CurrentFirmware = currentFirmware,
                        NewFirmware = "0.0.0",
                        Progress = 0,
                        IsSelected = false,
                        IsEnabled = false,
                        bTcpMode = true,
                        TcpFirmwareInfo = null,
                        szIPAddress = device.szIpAddress,
                        DeviceUpdateStep = TCPDeviceUpdateStep.IDE//升级开始
                    });
                }
            }
            CalcSelectedCount();
        }

        /*计算升级设备个数*/
        private void CalcSelectedCount()
        {
            int count = 0;
            foreach (var device in viewModel.UpdateDevices)
            {
                if (device.IsSelected) count++;
            }
            // StartUpgrade_Click checks this count against 1 and MAX_UPGRADE_DEVICE_COUNT.
            viewModel.SelectedCount = count;
        }

        public void SetFirmware(FirmwareInfo firmwareInfo)
        {
            // The packet count is computed once and shared by every matching device.
            int packetCount = FirmwareParser.SplitPacketCount(firmwareInfo.FileData);
            FirmwareInfo tcpFirmwareInfo = firmwareInfo;
            // 从固件更新model的列表信息中查找对应设备型号
            viewModel.StatusMessage = "Firmware has been loaded: " + firmwareInfo.Model + " Version:" + firmwareInfo.Version;
            // 更新设备升级状态
            for (int i = 0; i < viewModel.UpdateDevices.Count; i++)
            {
                // Devices are matched by display name against the firmware's Model. Devices
                // already at 100 keep their state.
                if (viewModel.UpdateDevices[i].DeviceTypeShow == firmwareInfo.Model)
                {
                    if (viewModel.UpdateDevices[i].Progress != 100)
                    {
                        viewModel.UpdateDevices[i].TcpFirmwareInfo = tcpFirmwareInfo;
                        viewModel.UpdateDevices[i].NewFirmware = firmwareInfo.Version;
                        // -1 marks firmware loaded and ready; cbAll_Checked only re-selects
                        // devices at -1.
                        viewModel.UpdateDevices[i].Progress = -1;
                        viewModel.UpdateDevices[i].DeviceUpdateStep = TCPDeviceUpdateStep.FirmwareUpload;//文件上传完成
                        viewModel.UpdateDevices[i].IsEnabled = true;
                        viewModel.UpdateDevices[i].IsSelected = true;
                        viewModel.UpdateDevices[i].nPackNumIndex = 0;
                        viewModel.UpdateDevices[i].nTotalPacketCount = packetCount;
                    }
                }
            }
            this.btnStartUpgrade.IsEnabled = true;
            // FIRMWAREUPLOAD needs no timer action, but because it is not IDE,
            // btnFinishClose_Click asks for confirmation before closing.
            updateStep = UpdateStep.FIRMWAREUPLOAD; // 设置固件上传完成状态
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void SelectFirmware_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "firmware file (*.dat)|*.dat",
                Title = "Select the firmware file"
            };
            if (dialog.ShowDialog() == true)
            {
                var firmwareInfo = FirmwareParser.ParseFirmwareFile(dialog.FileName);
                // This text is replaced right away by the loaded message that SetFirmware sets.
                viewModel.StatusMessage = firmwareInfo.ToString();
                this.SetFirmware(firmwareInfo);
                // Recounted after SetFirmware has auto-selected the matching devices.
                CalcSelectedCount();
            }
        }
        /// <summary>
        /// 开始升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartUpgrade_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.SelectedCount < 1)
            {
                var fwin = new SysConfirmWin("Notification", "No device to be upgraded is selected.", true, false, false);
                fwin.ShowDialog();
                return;
            }
            if (viewModel.SelectedCount > MAX_UPGRADE_DEVICE_COUNT)
            {
                var fwin = new SysConfirmWin("Notification", $"To ensure stable communication, please do not upgrade more than {MAX_UPGRADE_DEVICE_COUNT} units at the same time.", true, false, false);
                fwin.ShowDialog();
                return;
            }
            // Only an explicit true from the alarm dialog starts the upgrade; the timer then runs
            // StartUpgrade within about a second.
            System.Nullable<bool> dr = new SysUpdateAlarm().ShowDialog();
            if (dr.HasValue && dr.Value)
            {
                // Both buttons stay disabled until RefreshFinishState re-enables file selection
                // after every selected device has ended.
                this.btnSelectFirmware.IsEnabled = false;//升级后影藏选择文件和开始升级
                this.btnStartUpgrade.IsEnabled = false;
                updateStep = UpdateStep.STARTUPGRADE; // 设置升级开始状态
            }
        }

        private void cbAll_Unchecked(object sender, RoutedEventArgs e)
        {
            UnCheckAll();
        }

        /// <summary>
        /// Clears every row, not just the ready ones, and re-enables firmware selection.
        /// </summary>
        private void UnCheckAll()
        {
            foreach (var item in viewModel.UpdateDevices)
            {
                item.IsSelected = false;
            }
            this.btnSelectFirmware.IsEnabled = true;
        }
        private void cbAll_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var item in viewModel.UpdateDevices)
            {
                // Only rows at -1 change, so rows without firmware or already finished stay
                // unselected.
                if (item.Progress == -1)
                    item.IsSelected = (sender as CheckBox)?.IsChecked == true;
            }
        }

        private void btnListen_Click(object sender, RoutedEventArgs e)
        {
            // Showing the log starts recording from that moment, and hiding it also discards the
            // collected entries.
            if (logListView.Visibility == Visibility.Collapsed)
            {
                logListView.Visibility = Visibility.Visible;
                bListen = true;
            }
            else
            {
                logListView.Visibility = Visibility.Collapsed;
                bListen = false;
                lstLogMessages.Clear();
            }
        }
        public async Task StopUpgradeCheck()
        {
            try
            {
                // 取消检查任务
                _checkCts?.Cancel();
                // Completing the writer makes WaitToReadAsync return false once the queue is
                // empty, which ends the loop even if the token check is missed.
                _responseWriter?.Complete();

                // 等待检查任务完成（带超时）
                if (checkUpdateTask != null)
                {
                    try
                    {
                        // Waits at most 5 seconds. On timeout the task is not stopped, only no
                        // longer awaited.
                        await checkUpdateTask.WaitAsync(TimeSpan.FromSeconds(5));
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void Dispose()
        {
            if (!_disposed)
            {
                // Not awaited: Cancel and Complete run synchronously before StopUpgradeCheck's
                // first await, and the token source is then disposed while that wait may still be
                // pending.
                StopUpgradeCheck();
                _checkCts?.Dispose();

                _disposed = true;
            }
        }
        private void btnFinishClose_Click(object sender, RoutedEventArgs e)
        {
            // Any phase except IDE, including a merely loaded firmware, asks for a second
            // confirmation before the reboot notice.
            if (updateStep != UpdateStep.IDE)
            {
                var win = new SysConfirmWin("Alarm", "There are devices currently updating. Are you sure you want to exit?", true, true, true);
                var dr = win.ShowDialog();
                if (dr == true)
                {
                    var tipWin = new SysConfirmWin("System Prompt", "Exit and wait for the device to reboot before clicking Online again.");
                     dr = tipWin.ShowDialog();
                    if (dr == true)
                        this.DialogResult = true;
                }
            }
            else
            {
                // When idle, only the reboot notice is shown, and confirming it closes the window
                // with a true result.
                var tipWin = new SysConfirmWin("System Prompt", "Exit and wait for the device to reboot before clicking Online again.");
                var dr = tipWin.ShowDialog();
                if (dr == true)
                    this.DialogResult = true; // 关闭窗口并返回成功结果
            }
        }
    }
}
