/*
 * Handles the main window's title-bar actions, loading of project files, the serial unit search
 * and the UDP/TCP message handlers. The dialogs and handlers share state through mainStep,
 * mainModel.bOnLine and the CCommonInfo lists: searching is allowed only offline and moves
 * mainStep through FIND, FINDING, FINDEND and ONLINE or IDE. UDP level frames go through a channel
 * to a single worker, which writes them into each device's state on the UI thread.
 * StartUDPMessageService must run before frames can reach that worker, and StopUDPProcessingAsync
 * undoes it in a fixed order. Long-connection read-backs are throttled by a semaphore and decoded
 * on the UI thread.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using MELVILIX.BLService;
using MELVILIX.DIComm;
using MELVILIX.UIDevice;
using Microsoft.Win32;
using static MELVILIX.BLService.TCPWACommunication;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;

namespace TNetManager
{
    /// <summary>
    /// The start, the header buttons and the link services of the main window.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 窗口属性
        /// <summary>
        /// Layout sizes for XAML bindings; the last PropertyMetadata argument is the value used
        /// until one is set, e.g. 100 for DeviceModeWidth.
        /// </summary>
        public static readonly DependencyProperty DeviceModeWidthProperty =
            DependencyProperty.Register(nameof(DeviceModeWidth), typeof(int), typeof(MainWindow), new PropertyMetadata(100));
        public static readonly DependencyProperty DeviceModeFontSizeProperty =
            DependencyProperty.Register(nameof(DeviceModeFontSize), typeof(int), typeof(MainWindow), new PropertyMetadata(13));
        public static readonly DependencyProperty MenuWidthProperty =
            DependencyProperty.Register(nameof(MenuWidth), typeof(int), typeof(MainWindow), new PropertyMetadata(300));
        public static readonly DependencyProperty InputTxtWidthProperty =
            DependencyProperty.Register(nameof(InputTxtWidth), typeof(int), typeof(MainWindow), new PropertyMetadata(120));
        public static readonly DependencyProperty MenuFontSizeProperty =
            DependencyProperty.Register(nameof(MenuFontSize), typeof(int), typeof(MainWindow), new PropertyMetadata(14));
        public static readonly DependencyProperty FlagFontSizeProperty =
            DependencyProperty.Register(nameof(FlagFontSize), typeof(int), typeof(MainWindow), new PropertyMetadata(12));
        #endregion

        /// <summary>
        /// Makes the duplicate check and the add on lstTCPFindDevices one step, so overlapping
        /// discovery replies cannot both add the same unit.
        /// </summary>
        private readonly object _deviceAccessLock = new object();

        #region 标题栏按钮
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            StartSearch();
        }

        /// <summary>
        /// Searches for units (FIND); when the user goes online from the result, the devices of
        /// the current project get their settings sent (CURRENTSETTING), otherwise the settings are
        /// read from the units (FROMDEVICE).
        /// </summary>
        private void StartSearch()
        {
            // While online the search is refused outright and mainStep is left as it is.
            if (mainModel.bOnLine) return;
            mainStep = MAINSTEP.FIND;
            var findWin = new SysFindWin(this) { Owner = this };
            if (findWin.ShowDialog() == true)
            {
                // A project that already holds devices (say three) goes online with
                // CURRENTSETTING, and an empty one with FROMDEVICE.
                onLineType = CCommonInfo.lstDevices.Count > 0 ? ONLINETYPE.CURRENTSETTING : ONLINETYPE.FROMDEVICE;
                mainModel.bOnLine = true;
                mainStep = MAINSTEP.ONLINE;
            }
            else
            {
                // A cancelled search returns the window to the IDE step.
                mainStep = MAINSTEP.IDE;
            }
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            if (mainModel.bOnLine) return;
            // Closing the dialog with its X also returns false: only "Connect Unit" counts as false.
            var newFileOption = new SysNewFileOption { Owner = this };
            bool bConnectUnit = false;
            // The flag is the only way to tell the Connect Unit button from a plain close, because
            // both leave the dialog result not true.
            newFileOption.btnConnectUnit.Click += (s, e) => bConnectUnit = true;
            bool? result = newFileOption.ShowDialog();
            // Three outcomes: true gives a new empty project, Connect Unit gives an empty project
            // followed by a search, and any other close changes nothing.
            if (result != true && !bConnectUnit) return;
            ClearProject();
            mainModel.szCurrentSystemFile = "Not loaded.";
            // “连接设备”：新工程从设备读取
            if (result == false) StartSearch();
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (mainModel.bOnLine) return;
            var openFileDialog = new OpenFileDialog { Filter = "文档(*.dy)|*.dy|所有文件(*.*)|*.*" };
            if (openFileDialog.ShowDialog() == true)
            {
                OpenProject(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Reads, decrypts and applies a project file, then lists it in the recent files.
        /// </summary>
        private void OpenProject(string filePath)
        {
            try
            {
                // The file holds encrypted text that DecryptData turns into JSON; a missing file,
                // a failed decrypt and bad JSON all land in the catch.
                var json = CCommonInfo.DecryptData(File.ReadAllText(filePath));
                var configData = JsonSerializer.Deserialize<CCommonInfo.ConfigurationData>(json);
                SynSettingLoad(configData);
                // The current path and the recent list change only if the load did not throw.
                mainModel.szCurrentSystemFile = filePath;
                _recentFilesManager.AddFile(filePath);
            }
            catch (Exception ex)
            {
                new SysConfirmWin("Error", "The project file could not be opened: " + ex.Message, true, false, false).ShowDialog();
                // After a failure, entries whose files no longer exist are dropped, so a deleted
                // file vanishes from the menu.
                _recentFilesManager.CleanupInvalidFiles();
            }
            // Runs on both paths, so the menu shows either the added entry or the cleaned-up list.
            UpdateRecentFilesMenu();
        }

        /// <summary>
        /// Runs on a worker thread (SynSettingLoad); the project is rebuilt on the UI thread.
        /// </summary>
        private void LoadSettingInternal(CCommonInfo.ConfigurationData configData)
        {
            // Invoke blocks the worker until the clear and the rebuild have finished on the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                // The old project is cleared first, so devices from it don't mix with the loaded
                // ones.
                ClearProject();
                ApplyConfigurationData(configData);
            });
        }

        /// <summary>
        /// Removes every tile, device, EQ model and group panel and starts again from the default
        /// groups.
        /// </summary>
        private void ClearProject()
        {
            ClearControls();
            ClearGroupControlsForUI();
            gdContainer.Visibility = Visibility.Collapsed;
            foreach (var expander in ExpanderContainer.Items.OfType<Expander>())
            {
                if (expander.Content is StackPanel panel)
                {
                    // ToList takes a snapshot, so the loop does not run over the live Children
                    // collection while tiles are handled.
                    foreach (var tile in panel.Children.OfType<ucDevice>().ToList())
                    {
                        // The returned task is discarded, so Dispose runs without waiting for
                        // RemoveDevice to finish.
                        _ = RemoveDevice(tile);
                        tile.Dispose();
                    }
                }
            }
            // Expanders are removed only after their tiles are handled; InitControls then rebuilds
            // the defaults.
            ExpanderContainer.Items.Clear();
            CCommonInfo.lstDevices.Clear();
            CCommonInfo.DeviceSelected = null;
            mainModel.EQMainModels.Clear();
            mainModel.EQGroupMainModels.Clear();
            mainModel.bDeviceSelected = false;
            mainModel.bGroupSelected = false;
            InitControls();
        }

        private void UpdateRecentFilesMenu()
        {
            miRecentFiles.Items.Clear();
            foreach (var file in _recentFilesManager.RecentFiles)
            {
                // The menu shows only the file name; the full path appears in the tooltip.
                var item = new MenuItem { Header = Path.GetFileName(file), ToolTip = file, Foreground = SystemColors.MenuTextBrush };
                // Each item captures its own path; clicks are ignored while online.
                item.Click += (s, e) => { if (!mainModel.bOnLine) OpenProject(file); };
                miRecentFiles.Items.Add(item);
            }
            // The menu is disabled when the list is empty.
            miRecentFiles.IsEnabled = miRecentFiles.Items.Count > 0;
        }

        private void btnMonitor_Click(object sender, RoutedEventArgs e)
        {
            new SysMonitorSetting { Owner = this }.ShowDialog();
            // The status panel shows the temperature in the unit just chosen.
            if (CCommonInfo.DeviceSelected == null || gdStatus.Children.Count == 0) return;
            gdStatus.Children.Clear();
            gdStatus.Children.Add(_controlPool.GetDeviceStatusControl(CCommonInfo.DeviceSelected));
        }

        /// <summary>
        /// While the upgrade window is open the online timeout is not applied.
        /// </summary>
        private void btnFirmware_Click(object sender, RoutedEventArgs e)
        {
            CCommonInfo.bUpdateFirmware = true;
            try
            {
                new SysTCPUpdating { Owner = this }.ShowDialog();
            }
            finally
            {
                // Cleared in finally, so the flag cannot stay set if the dialog throws.
                CCommonInfo.bUpdateFirmware = false;
            }
        }

        private void btnManual_Click(object sender, RoutedEventArgs e)
        {
            docsPath = Path.Combine(AppContext.BaseDirectory, "Docs", "Manual.pdf");
            // UseShellExecute lets the shell open the PDF with its associated program.
            if (File.Exists(docsPath))
                Process.Start(new ProcessStartInfo(docsPath) { UseShellExecute = true });
            else
                new SysConfirmWin("Notification", "The manual is not installed: " + docsPath, true, false, false).ShowDialog();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Maximised means filling the work area, as at start-up.
        /// </summary>
        private void btnMax_Click(object sender, RoutedEventArgs e)
        {
            var workArea = SystemParameters.WorkArea;
            // The window stays in the Normal state and is sized to the work area, which excludes
            // the taskbar; bWindowStateMax records that it counts as maximised.
            WindowState = WindowState.Normal;
            bWindowStateMax = true;
            (Left, Top, Width, Height) = (workArea.Left, workArea.Top, workArea.Width, workArea.Height);
        }

        private void btnNor_Click(object sender, RoutedEventArgs e)
        {
            var workArea = SystemParameters.WorkArea;
            WindowState = WindowState.Normal;
            // Example with a 1920×1040 work area at (0,0): the size becomes 1440×780 and the
            // position (240,130), which centres it.
            bWindowStateMax = false;
            (Width, Height) = (workArea.Width * 0.75, workArea.Height * 0.75);
            (Left, Top) = (workArea.Left + (workArea.Width - Width) / 2, workArea.Top + (workArea.Height - Height) / 2);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Only the step changes here; this handler does not close the window.
            mainStep = MAINSTEP.EXIT;
        }
        #endregion

        #region 串口查找
        /// <summary>
        /// Serial search: asks every ID on the bus for its firmware name; the replies are collected
        /// by HandleDeviceFinding while the step is FINDING.
        /// </summary>
        private async Task FindDeviceAsync()
        {
            // Replies from the units are gathered only while the step is FINDING.
            mainStep = MAINSTEP.FINDING;
            try
            {
                var serial = CCommonInfo.WiredArrayCommunication;
                // Connects only if not already connected; a failed connect returns early, but the
                // finally block still reports and sets FINDEND.
                if (!serial.IsConnected &&
                    !serial.Connect(new SerialCommParams(AppSettings.Current.SerialPort, AppSettings.Current.SerialBaudRate)))
                {
                    return;
                }
                // Each of IDs 1 to 64 gets a CALL asking for its firmware name, with a zero-filled
                // data block of DATA_LENGTH bytes.
                for (int id = 1; id <= 64; id++)
                {
                    var request = MELVILIX.BLService.DYDataPacketBuilder.CreateDeviceControlPacket((byte)id, MELVILIX.BLService.PacketType.CALL,
                        DeviceType.All, DeviceCmdType.DeviceFirmwareName, new byte[MELVILIX.BLService.DYDataPacket.DATA_LENGTH]);
                    serial.SendMessage(request);
                }
                // 64 frames at 9600 baud plus the replies
                await Task.Delay(64 * 70 + WINMESSAGE_DELAY);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The count of found units is reported whether the search succeeded, failed to
                // connect or threw.
                MainFindStepChanged?.Invoke(CCommonInfo.lstFindDevices.Count, true);
                mainStep = MAINSTEP.FINDEND;
            }
        }
        #endregion

        #region UDP / TCP 消息
        /// <summary>
        /// Starts the UDP listener on the PC port of the settings file and the worker that turns
        /// level frames into the devices' state.
        /// </summary>
        private void StartUDPMessageService()
        {
            // Each start creates a new token and channel; the channel is unbounded, so TryWrite
            // succeeds until the writer is completed.
            _processingCts = new CancellationTokenSource();
            _udpMessageChannel = Channel.CreateUnbounded<TCPCommMessage>(new UnboundedChannelOptions { SingleReader = true });
            _udpMessageWriter = _udpMessageChannel.Writer;
            _udpMessageReader = _udpMessageChannel.Reader;
            var token = _processingCts.Token;
            // Locals are captured, so the worker keeps this reader and token even if a later start
            // replaces the fields.
            var reader = _udpMessageReader;
            _processingTasks.Add(Task.Run(() => ProcessUDPMessagesAsync(reader, token)));
            CCommonInfo.UDPCommunication.Connect(new UDPCommParams { Port = AppSettings.Current.PcUdpPort });
        }

        private async Task StopUDPProcessingAsync()
        {
            // Order: cancel the worker, complete the writer so later TryWrite calls return false,
            // stop the listener, then wait.
            _processingCts?.Cancel();
            _udpMessageWriter?.TryComplete();
            CCommonInfo.UDPCommunication.Disconnect();
            // The list is copied and cleared, so a later start adds to an empty list.
            var tasks = _processingTasks.ToArray();
            _processingTasks.Clear();
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task ProcessUDPMessagesAsync(ChannelReader<TCPCommMessage> reader, CancellationToken token)
        {
            await foreach (var message in reader.ReadAllAsync(token))
            {
                // Frames from IDs that are not in the project are dropped.
                var device = CCommonInfo.lstDevices.FirstOrDefault(d => d.nDeviceID == message.DeviceId);
                if (device == null) continue;
                var state = device.DeviceStateModel;
                // Each level group takes five bytes; with 12 data bytes there are 2 groups and the
                // last 2 bytes are ignored.
                for (int group = 0; group < message.Data.Length / 5; group++)
                {
                    var level = CCommonInfo.UDPCommunication.ParseUDPLevelData(message.Data, group);
                    // Each group is awaited on the UI thread in turn, so the state updates are
                    // applied in frame order.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The timestamp is refreshed for every group, even when its FC/AC pair
                        // matches none of the branches below.
                        device.dtUDPTime = DateTime.Now;
                        if (level.FC == (byte)PacketType.INPUT1 && level.AC == (byte)InputCmdType.SignalLevel) state.nInputLevel = level.NcurValue;
                        else if (level.FC == (byte)PacketType.OUTPUT1 && level.AC == (byte)OutputCmdType.OutputLowLevel) state.nLowLevel = level.NcurValue;
                        else if (level.FC == (byte)PacketType.OUTPUT1 && level.AC == (byte)OutputCmdType.OutputMiddleLevel) state.nMidLevel = level.NcurValue;
                        else if (level.FC == (byte)PacketType.OUTPUT1 && level.AC == (byte)OutputCmdType.OutputHighLevel) state.nHighLevel = level.NcurValue;
                    });
                }
            }
        }

        /// <summary>
        /// Discovery replies go into lstTCPFindDevices (the IP is the datagram's source); level
        /// frames go to the level worker. The PC's own broadcast is ignored.
        /// </summary>
        private void UDPCommunication_MessageReceived(object sender, TCPCommMessage message)
        {
            // A call reply must carry at least one byte: Data[0] is the device type and the rest
            // is the ASCII firmware version, which is empty when the length is 1. Packet types
            // other than CONN and UDPUPLOAD are ignored.
            if (message.PacketType == PacketType.CONN && message.CmdType == (byte)DeviceConnCmdType.CallReply && message.Data.Length > 0)
            {
                lock (_deviceAccessLock)
                {
                    // A duplicate means the same ID at the same IP; the same ID at another IP is
                    // added as a separate entry.
                    if (CCommonInfo.lstTCPFindDevices.Any(d => d.DeviceId == message.DeviceId && d.szIpAddress == message.IPAddress))
                        return;
                    CCommonInfo.lstTCPFindDevices.Add(new TCPFindDevice
                    {
                        DeviceId = message.DeviceId,
                        DeviceType = (DeviceType)message.Data[0],
                        szIpAddress = message.IPAddress,
                        szDeviceType = DeviceTypeMapper.GetDeviceName(message.Data[0]),
                        szFirmwareVersion = Encoding.ASCII.GetString(message.Data, 1, message.Data.Length - 1),
                    });
                }
            }
            else if (message.PacketType == PacketType.UDPUPLOAD)
            {
                // The frame is dropped when the writer is null before the service starts, or when
                // it has been completed by the stop.
                _udpMessageWriter?.TryWrite(message);
            }
        }

        private void UDPCommunication_MessageSent(object sender, TCPCommMessage message)
        {
            // Debug.WriteLine is compiled only into debug builds.
            Debug.WriteLine($"UDP -> {message.IPDestination}: {BitConverter.ToString(message.Data)}");
        }

        private void TCPShortCommunication_MessageSent(object sender, TCPCommMessage message)
        {
            Debug.WriteLine($"TCP short -> {message.IPDestination}: {BitConverter.ToString(message.Data)}");
        }

        private void TCPLongCommunication_MessageSent(object sender, TCPCommMessage message)
        {
            // The long connection is logged by device ID rather than by IP.
            Debug.WriteLine($"TCP long -> {message.DeviceId}: {BitConverter.ToString(message.Data)}");
        }

        /// <summary>
        /// Device read-backs over the long connection, at most ten at a time, decoded on the UI
        /// thread into the device and EQ models.
        /// </summary>
        private async void TCPLongCommunication_MessageReceived(object sender, TCPCommMessage message)
        {
            if (message.PacketType != PacketType.SYNCH) return;
            // The wait comes before the dispatch, so extra messages queue here instead of piling
            // up on the UI thread.
            await _tcpProcessingSemaphore.WaitAsync();
            try
            {
                // Unwrap awaits the inner task, so the slot is held until decoding finishes rather
                // than only until it starts.
                await Dispatcher.InvokeAsync(() => ProcessDeviceMessageBMA2Async(message)).Task.Unwrap();
            }
            catch (Exception)
            {
            }
            finally
            {
                _tcpProcessingSemaphore.Release();
            }
        }
        #endregion

        private void StopHttpServer()
        {
            lock (serverLock)
            {
                // The flag and the listener are cleared together under serverLock.
                isServerRunning = false;
                if (httpListener != null)
                {
                    httpListener.Close();
                    httpListener = null;
                }
            }
            // The join is skipped on the listener thread itself, which would otherwise wait on
            // itself; the field is cleared even if the thread is still alive after 1000 ms.
            if (listenerThread != null && listenerThread.IsAlive && listenerThread != Thread.CurrentThread)
            {
                listenerThread.Join(1000);
            }
            listenerThread = null;
        }

        /// <summary>
        /// The value of a sync item [table, code, N, value(N)].
        /// </summary>
        private byte[] ExtractDataByLength(byte[] data, byte len)
        {
            // The table, code and N bytes are skipped: [t,c,3,a,b,c,d] with len 3 gives [a,b,c],
            // and a shorter array gives fewer bytes.
            return data.Skip(3).Take(len).ToArray();
        }

        /// <summary>
        /// 0..7 from a per-band output code (state, filter type, frequency, Q, slope or boost).
        /// </summary>
        private int GetEqBandIndex(OutputCmdType cmd)
        {
            byte code = (byte)cmd;
            foreach (var first in new[] { OutputCmdType.EqBand1State, OutputCmdType.EqBand1FilterType, OutputCmdType.EqBand1Frequency,
                                           OutputCmdType.EqBand1Q, OutputCmdType.EqBand1Slope, OutputCmdType.EqBand1Boost })
            {
                // Each parameter occupies eight codes from its band-1 code, e.g. EqBand1Frequency
                // + 5 gives 5 (band 6); codes outside all six ranges throw.
                if (code >= (byte)first && code < (byte)first + 8) return code - (byte)first;
            }
            throw new ArgumentOutOfRangeException(nameof(cmd), cmd, "not a per-band EQ code");
        }
    }
}
