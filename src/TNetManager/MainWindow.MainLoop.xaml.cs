/*
 * Runs the main window's device workflow as a step machine. Each timer tick reads mainStep, does
 * that step's work and moves mainStep on, so discovery, bringing devices online over serial or
 * TCP, pushing stored settings, status polling, EQ queries and exit happen in sequence. Steps that
 * await set mainStep to a waiting value first, so ticks that arrive meanwhile reach the default
 * case instead of repeating the work. Serial status polling runs as a background loop; its
 * cancellation source and task are shared fields guarded by _queryTaskLock, and it is paused by a
 * flag and gated on mainStep. The device lists in CCommonInfo carry online, conflict and timing
 * state between the discovery, online-check and recovery-probe methods, and two parsers turn reply
 * payloads into state and EQ band models.
 */
using MELVILIX.BLService;
using MELVILIX.BLSignal;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TNetManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// 主窗口代码（同一时刻只有一个与设备进行通信）
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decodes a status reply by fixed byte offsets into a new DeviceStateModel. Only bytes 0
        /// to 26 are read, so the 32-byte minimum leaves every index in range. A null or shorter
        /// payload throws ArgumentException before any field is set.
        /// </summary>
        public DeviceStateModel ParseDeviceStateData(CommMessage message)
        {
            byte[] data = message.Data;

            // 严格校验数据长度
            if (data == null || data.Length < 32)
                throw new ArgumentException("数据包长度不足，无法解析设备状态");

            // 解析数据到模型
            var deviceState = new DeviceStateModel();

            try
            {
                // The four level bytes share an offset of 60, so a byte range of 0..255 maps to
                // -60..195; a raw 48 gives -12.
                deviceState.nInputLevel = data[0] - 60;
                deviceState.nLowLevel = data[1] - 60;
                deviceState.nMidLevel = data[2] - 60;
                deviceState.nHighLevel = data[3] - 60;
                // Tilt uses an offset of 90, so a raw 90 means 0 and a raw 75 means -15.
                deviceState.nTilt = data[4] - 90;
                // A big-endian 16-bit value, high byte first: 0x01, 0x2C gives 300.
                deviceState.nAC = (data[5] << 8) | data[6];

                // Temperature arrives in tenths of a degree with an offset of 55: a raw 0x0320
                // (800) gives 800 * 0.1 - 55 = 25.
                int nTempC = ((data[7] << 8) | data[8]);
                deviceState.nTemperature = nTempC * 0.1f - 55;

                // A temperature equal to the upper limit already counts as limited; only values
                // strictly below it clear the flag.
                if(deviceState.nTemperature< CCommonInfo.dUpperTemperatureLimit)
                {
                    deviceState.bLimitTemp = false;
                }
                else
                {
                    deviceState.bLimitTemp = true;
                }

                // The fan value is big-endian, like nAC.
                deviceState.nFan = (data[9] << 8) | data[10];
                deviceState.bLimit = (data[11] == 1);
                // Byte 12 is kept as a raw code and also split into flags: 1 sets only bSIG, 2
                // sets only bCLIP, and any other value sets neither.
                deviceState.nSignalType = data[12];
                deviceState.bSIG = (data[12] == 1);
                deviceState.bCLIP = (data[12] == 2);
                deviceState.nHPF = data[13];
                deviceState.nLPF = data[14];
                deviceState.nMode = data[15];
                deviceState.nAAC = data[16];
                deviceState.bMute = (data[17] == 1);
                deviceState.bPolarity = (data[18] == 1);
                // The delay's raw 16-bit value (high byte first) is handed to ConvertDelayToMs;
                // the stored value is that helper's result.
                deviceState.nDelay = UtilBaseInfo.ConvertDelayToMs(((data[19] << 8) | data[20]));
                // With the offset of 80, a raw 80 means 0 and a raw 100 means 20.
                deviceState.nGain = data[21] - 80; //nGain: 20 --- -60(step:1) 协议 原码 FF CFF 负 十六进制
                deviceState.bRestoreDefault = (data[22] == 1);
                // These three enable bytes are inverted: 0x00 means enabled and any other value
                // means disabled.
                deviceState.bEQEnabled = (data[23] == 0x00);
                deviceState.bModeEnabled = (data[24] == 0x00);
                deviceState.bAACEnabled = (data[25] == 0x00);
                deviceState.nTestToneVolume = data[26];
            }
            catch (Exception)
            {
                // Rethrown unchanged; an exception from a conversion helper reaches the caller
                // with its original stack.
                throw;
            }

            return deviceState;
        }

        /// <summary>
        /// Decodes one reply holding two EQ bands of 9 bytes each: bypass, type, frequency (2
        /// bytes), Q (2 bytes), slope, gain (2 bytes). Bytes 0 to 17 are read. The bands are
        /// numbered nbandnobeg and nbandnobeg + 1, so one call covers a pair such as 1 and 2.
        /// </summary>
        private List<InputBandModel> ParseEQStateData(CommMessage message,int nbandnobeg)
        {
            List<InputBandModel> lstBands = new List<InputBandModel>();

            byte[] data = message.Data;

            // 严格校验数据长度
            if (data == null || data.Length < 32)
                throw new ArgumentException("数据包长度不足，无法解析设备状态");

            InputBandModel band = new InputBandModel();
            int N = 0;
            // Only 0xFF marks a band as bypassed; every other value leaves it active.
            band.bBypass = (data[N] == 0xFF);
            N = N + 1;
            band.nBandType = DeviceCmdTypeData.ConvertFromProtocolEqType(data[N]);
            N = N + 1;
            // The two bytes are swapped before BitConverter reads them, so on a little-endian
            // machine the field is read high byte first: 0x03, 0xE8 gives 1000 Hz.
            ushort uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            band.dFreq = uitem;
            band.dX = UtilBaseInfo.FrequencyToX(uitem);
            N = N + 2;
            uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            // Q is sent in hundredths: a raw 70 gives 0.70.
            band.dQ = uitem / 100.0;
            N = N + 2;
            band.nSlpoe = DeviceCmdTypeData.ConvertFromProtocolEqSlope(data[N]);
            N = N + 1;
            uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            // Gain is in tenths of a dB with an offset of 150: raw 150 gives 0 dB, 270 gives +12.0
            // and 30 gives -12.0.
            band.dGain = (uitem - 150) / 10.0;    //数值转换
            band.dY = UtilBaseInfo.GainToY(band.dGain);
            N = N + 2;
            // The first band of the pair takes the starting number passed in by the caller.
            band.nBandNo = nbandnobeg;
            lstBands.Add(band);

            ////对应两个频段
            InputBandModel band2 = new InputBandModel();
            // The second band starts at offset 9 and repeats the same layout.
            band2.bBypass = (data[N] == 0xFF);
            N = N + 1;
            band2.nBandType = DeviceCmdTypeData.ConvertFromProtocolEqType(data[N]);
            N = N + 1;
            uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            band2.dFreq = uitem;
            band2.dX = UtilBaseInfo.FrequencyToX(uitem);
            N = N + 2;
            uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            band2.dQ = uitem / 100.0;
            N = N + 2;
            band2.nSlpoe = DeviceCmdTypeData.ConvertFromProtocolEqSlope(data[N]);
            N = N + 1;
            uitem = BitConverter.ToUInt16(new byte[] { data[N + 1], data[N] }, 0);
            band2.dGain = (uitem - 150) / 10.0;    //数值转换
            band2.dY = UtilBaseInfo.GainToY(band2.dGain);
            // N ends at 18, one past the last byte of the second band.
            N = N + 2;

            band2.nBandNo = nbandnobeg+1;
            lstBands.Add(band2);

            return lstBands;
        }

        /// <summary>
        /// 停止数据处理
        /// </summary>
        public void StopProcessing()
        {
            // Null-safe. This cancels _cancellationTokenSource only; the status polling loop has
            // its own source, which this does not touch.
            _cancellationTokenSource?.Cancel();
        }

        #region 页面加载
        /// <summary>
        /// 主窗口定时器
        /// </summary>
        private async void Maintimer_Tick(object sender, EventArgs e)
        {
            // Runs on every tick as async void. When a case awaits, later ticks can run while it
            // is still pending, which is why several cases change mainStep before awaiting. Every
            // exception is swallowed here, so a failing step leaves mainStep where that step last
            // set it.
            try
            {
                //状态显示
                tbMainStep.Text = mainStep.ToString();

                //步骤处理
                switch (mainStep)
                {
                    // mainStep is not changed in this case.
                    case MAINSTEP.LOADING:  //加载

                        //初始化加载控件参数
                        InitControls();

                        break;
                    case MAINSTEP.IDE:  //空闲

                        // During a firmware update the online timeout check is skipped, so devices
                        // are not marked offline while the link is busy.
                        if (CCommonInfo.bUpdateFirmware == false)
                            CheckDeviceIsOnline(); //检查设备是否在线

                        break;
                    case MAINSTEP.FIND:  //查找设备

                        // The list for the current mode is emptied before the search starts, so
                        // stale results from a previous search are not matched again. The search
                        // call is not awaited here.
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            CCommonInfo.lstTCPFindDevices.Clear();
                            TCPFindDeviceAsync();
                        }
                        else
                        {
                            CCommonInfo.lstFindDevices.Clear();
                            FindDeviceAsync();
                        }

                        break;
                    case MAINSTEP.ONLINE:  //开始上线操作

                        // Moving to ONLINECHECKING first sends ticks that arrive during the awaits
                        // to the default case. Both check methods set ONLINECHECKEND when they
                        // finish.
                        mainStep = MAINSTEP.ONLINECHECKING;
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // TCP: send the connect command, pause 50 ms, then match the found
                            // devices and open long connections.
                            await SendConnectDeviceAsync(true);
                            await Task.Delay(50);
                            await CheckOnlineTCPDevice();
                        }
                        else
                        {
                            // The serial path matches against lstFindDevices synchronously within
                            // this tick.
                            CheckOnlineDevice();
                        }
                        break;

                    case MAINSTEP.ONLINECHECKEND:

                        // As in ONLINE, the step moves on before the awaits, so a tick during the
                        // indicator send does not run this case a second time.
                        mainStep = MAINSTEP.ONLINECHECKING;

                        // The indicator is sent only in TCP mode, and only when the search found
                        // at least one device.
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP && CCommonInfo.lstTCPFindDevices.Count > 0)
                        {
                            await SendSignalDeviceAsync(true);
                            await Task.Delay(20);
                        }

                        //状态检查结束
                        if (onLineType == ONLINETYPE.FROMDEVICE)
                            mainStep = MAINSTEP.QUERYSTATE;
                        else if (onLineType == ONLINETYPE.CURRENTSETTING)
                            mainStep = MAINSTEP.SENDCURRENT;

                        // If onLineType is neither value, mainStep stays ONLINECHECKING, which has
                        // no case of its own, so later ticks do nothing.
                        break;

                    case MAINSTEP.SENDCURRENT:
                        // SendCurrentSetting is async void and switches to SENDCURRENTING at once,
                        // so later ticks do not start it again; it always finishes in QUERYSTATE.
                        SendCurrentSetting();  //发送当前设置
                        break;

                    case MAINSTEP.QUERYSTATE:

                        // The step changes before the query starts so that this case runs once per
                        // entry into QUERYSTATE.
                        mainStep = MAINSTEP.QUERYSTATEING;
                        if(CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // TCP mode synchronises devices instead of running the serial polling
                            // loop.
                            SendSynchDevices();
                        }
                        else
                        {
                            // The returned task is not awaited: the loop keeps polling with up to
                            // 10 devices in flight, 10 ms between starts and at least 500 ms per
                            // round, until it is cancelled by the next start or by
                            // CancelDeviceStatusQueryTask.
                            StartDeviceStatusQueryTask(10, 10, 500);
                        }
                        break;

                    // While polling runs in the background, this step only keeps the online
                    // timeout check going.
                    case MAINSTEP.QUERYSTATEING:

                        if (CCommonInfo.bUpdateFirmware == false)
                            CheckDeviceIsOnline(); //检查设备是否在线

                        break;

                    case MAINSTEP.QUERYEQ:
                        // This sets QUERYEQING and resets the four pair flags and the start time
                        // that the QUERYEQING case tests.
                        SendEQStateQuery();//查询均衡器状态
                        break;

                    case MAINSTEP.QUERYEQING:

                        if (CCommonInfo.bUpdateFirmware == false)
                            CheckDeviceIsOnline(); //检查设备是否在线

                        // The query ends once all four pairs are back, or EQ_QUERY_TIMEOUT_MS after it started.
                        if ((eqUpdated1 && eqUpdated2 && eqUpdated3 && eqUpdated4) ||
                            (DateTime.Now - _eqQueryStartTime).TotalMilliseconds > EQ_QUERY_TIMEOUT_MS)
                            mainStep = MAINSTEP.QUERYEQEND;

                        break;

                    case MAINSTEP.QUERYEQEND:

                        // This returns to the polling state; the background query task is neither
                        // restarted nor cancelled here.
                        mainStep = MAINSTEP.QUERYSTATEING;

                        break;

                    case MAINSTEP.EXIT:

                        //提示是否退出应用    
                        await HandleExit();
                        break;

                    // Waiting values such as ONLINECHECKING and SENDCURRENTING land here and do
                    // nothing.
                    default:
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // 正常线程终止，不记录为错误
            }
            catch (Exception)
            {
            }
        }

   

        /// <summary>
        /// 退出程序
        /// </summary>
        /// <returns></returns>
        private async Task HandleExit()
        {
            //退出操作
            await GoOffLine();

            // The pause after going offline comes before shutdown, so the offline step's sends can
            // complete first.
            await Task.Delay(SHUTDOWN_DELAY);

            Application.Current.Shutdown();
        }

        #region //发送停收设置
        /// <summary>
        /// 发送停收设置
        /// </summary>
        private async void SendCurrentSetting()
        {
            // Pushes settings to every online device in turn while a progress window is shown.
            // Closing that window cancels the remaining devices and the message pauses.
            try
            {
                // The step is set first so that ticks during the awaits below do not start a
                // second run.
                mainStep = MAINSTEP.SENDCURRENTING;

                //发送当前设置界面
                int nOnlineDeviceCount = CCommonInfo.lstDevices.Count(p => p.bOnline);
                // With no online device, only a message box is shown; the finally block still
                // moves on to QUERYSTATE.
                if (nOnlineDeviceCount > 0)
                {
                    //显示进度
                    sysLoading = new SysLoading(true);
                    // This token is tied to the loading window alone; it is checked between
                    // devices and passed to the message delays.
                    CancellationTokenSource cts = new CancellationTokenSource();

                    // 窗口关闭事件处理
                    sysLoading.Closed += (s, e) =>
                    {
                        cts.Cancel(); // 取消任务
                    };

                    sysLoading.Show();
                  
                    try
                    {
                        // A snapshot is taken so that changes to lstDevices during the awaits do
                        // not alter the loop.
                        List<DeviceModel> onlineDevices = CCommonInfo.lstDevices.Where(p => p.bOnline).ToList();

                        for (int i = 0; i < onlineDevices.Count; i++)
                        {
                            // 检查是否已请求取消
                            if (cts.Token.IsCancellationRequested)
                            {
                                break;
                            }

                            DeviceModel device = onlineDevices[i];

                            // 更新UI显示
                            sysLoading.ReceiveMessage($"Loading {device.szDeviceNameShow} ({i + 1}/{nOnlineDeviceCount})");

                            // A device with a stored settings block gets it over the serial link;
                            // any other gets its project settings over the current link.
                            bool bResult = device.Data.Count == 58 || device.Data.Count == 50
                                ? await SendDataToDeviceAsync(device, cts.Token)
                                : await OpenDeviceEQ(device);

                            // Progress is the share of devices finished: with 3 online devices, it
                            // reads 66.67 after the second one.
                            double dProgress = ((i + 1.0) / nOnlineDeviceCount) * 100;
                            sysLoading.UpdateProgress(dProgress);

                            // 失败则提示
                            if (!bResult)
                            {
                                // A failed device gets a message and a pause but does not stop the
                                // remaining devices.
                                sysLoading.ReceiveMessage($"Device {device.szDeviceNameShow} ");

                                await Task.Delay(WINMESSAGE_DELAY, cts.Token); // 支持取消延迟
                                continue;
                            }
                        }

                        //所有数据下发结束
                        sysLoading.ReceiveMessage("All devices have been configured completely！");
                        // If the window is closed during this pause, the cancellation lands in the
                        // catch below, which closes the window.
                        await Task.Delay(WINMESSAGE_DELAY, cts.Token);


                        // 自动关闭窗口
                        sysLoading.Close();
                    }
                    catch (OperationCanceledException)
                    {
                        // 任务被取消
                        sysLoading.Close();
                    }
                    catch (Exception ex)
                    {
                        // 发生错误
                        sysLoading.ReceiveMessage($"发生错误: {ex.Message}");
                        await Task.Delay(WINMESSAGE_DELAY, cts.Token);
                        sysLoading.Close();
                    }
                }
                else
                {
                    MessageBox.Show("没有在线设备！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);

            }
            finally
            {
                // The finally block runs on every path, including no devices, cancellation and
                // errors, so status querying always follows.
                mainStep = MAINSTEP.QUERYSTATE;
            }
        }

        #endregion

        #region  【各类发送操作】
        // 向设备发送配置数据
        private async Task<bool> SendDataToDeviceAsync(DeviceModel device, CancellationToken token)
        {
            //基本参数
            if (device.nDeviceID.Value <= 0 || device.nDeviceID.Value > 255)
            {
                // An ID outside 1..255 cannot fit the one-byte address, so the device is reported
                // as failed before anything is sent.
                return false;
            }

            // Only a stored block of 58 or 50 bytes is sent; the caller uses the same sizes to
            // choose this path.
            if (!(device.Data.Count == 58 || device.Data.Count == 50))
            {
                return false;
            }

            // 准备数据
            byte nDeviceId = (byte)device.nDeviceID.Value;
            DeviceType deviceType;

            try
            {
                // The device name must match a DeviceType member name; otherwise Enum.Parse throws
                // and the device counts as failed.
                deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);
            }
            catch (Exception)
            {
                return false;
            }

            // 数据
            byte[] funcData2 = device.Data.ToArray();

            //基本设置数据
            byte[] data2 = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                DeviceCmdType.SET_BASEPARAMETERS_CMD, funcData2);

            // The three commands are sent in order: base parameters, input EQ, then device name.
            // Each one waits for a response, and the first failure ends the sequence so later
            // settings are never applied without the earlier ones.
            // A reply is an EMIT frame; on a timeout the sent message comes back instead.
            bool success1 = (await CCommonInfo.WiredArrayCommunication.SendMessageAndWaitForResponseAsync(
                data2)).PacketType == PacketType.EMIT;

            if (!success1)
                return false;

            //加载均衡数据
            byte[] data3 = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                                            DeviceCmdType.SET_EQINPUT_CMD, funcData2);
            // The input EQ packet also carries the whole stored block as its payload.
            bool success2 = (await CCommonInfo.WiredArrayCommunication.SendMessageAndWaitForResponseAsync(
                data3)).PacketType == PacketType.EMIT;

            if (!success2)
                return false;

            //加载设备名称
            byte[] data4 = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                                            DeviceCmdType.SET_DEVICE_NAME_CMD, funcData2);
            // The name packet uses the same buffer. The result of this last step decides overall
            // success.
            return (await CCommonInfo.WiredArrayCommunication.SendMessageAndWaitForResponseAsync(
                data4)).PacketType == PacketType.EMIT;
        }
        #endregion

        #region 【更改为非阻塞式查询任务】
        /// <summary>
        /// 暂停设备状态查询
        /// </summary>
        public void PauseDeviceStatusQuery()
        {
            // The flag is written under the same lock the polling loop uses to read it; a paused
            // loop rechecks every 50 ms without sending.
            lock (_queryTaskLock)
            {
                _queryTaskPaused = true;
            }
        }

        /// <summary>
        /// 恢复设备状态查询
        /// </summary>
        public void ResumeDeviceStatusQuery()
        {
            // Clearing the flag lets the loop resume at its next 50 ms check, with no new task
            // started.
            lock (_queryTaskLock)
            {
                _queryTaskPaused = false;
            }
        }

        /// <summary>
        /// 启动设备状态查询任务（非阻塞）
        /// </summary>
        private async Task StartDeviceStatusQueryTask(
            int maxConcurrentDevices = 10,
            int delayBetweenDevices = 10,   //ms
            int queryIntervalMs = 200      //查询间隔时间 ms
        )
        {
            // 确保之前的任务已完全停止
            CancellationTokenSource queryCts;
            // CancelDeviceStatusQueryTask takes this same lock again, which a C# lock allows on
            // the same thread. It can block the caller for up to 2 seconds while the old loop
            // ends, before the new source is stored.
            lock (_queryTaskLock)
            {
                // 取消现有任务并等待完成
                CancelDeviceStatusQueryTask();

                // 创建新的取消令牌
                _queryTaskCts = queryCts = new CancellationTokenSource();
            }

            // This call's own source: a start or cancel running at the same time may replace or
            // null _queryTaskCts.
            var token = queryCts.Token;

            try
            {
                // 启动任务
                _currentQueryTask = Task.Run(async () =>
                {
                    // Each pass is one round of queries to all online devices; the loop ends only
                    // when this call's own token is cancelled.
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            // 检查是否已暂停
                            bool isPaused;
                            lock (_queryTaskLock)
                            {
                                isPaused = _queryTaskPaused;
                            }

                            if (isPaused)
                            {
                                await Task.Delay(50, token);
                                continue;
                            }

                            //记录本轮开始时间
                            DateTime cycleStartTime = DateTime.Now;

                            // 获取设备列表
                            var devices = CCommonInfo.lstDevices.Where(p => p.bOnline).ToList();
                            // With no online device, it rechecks once a second instead of
                            // spinning.
                            if (devices.Count == 0)
                            {
                                await Task.Delay(1000, token);
                                continue;
                            }

                            // 创建并发控制
                            using var semaphore = new SemaphoreSlim(maxConcurrentDevices);
                            // The semaphore caps queries in flight at maxConcurrentDevices; when
                            // the cap is reached, the wait below holds the loop until one
                            // finishes.
                            var deviceTasks = new List<Task>();
                            // All devices in a round share one zeroed 32-byte payload, which is
                            // only read.
                            byte[] cmddata = new byte[32];

                            // 遍历设备（不等待完成，继续处理）
                            foreach (var device in devices)
                            {
                                // Each acquire is matched by exactly one release: at the parse
                                // failure below, or in the device task's finally block.
                                await semaphore.WaitAsync(token);
                                // The ID is copied now, so the task started below sends to this
                                // device even if the model changes later.
                                byte currentDeviceId = (byte)device.nDeviceID.Value; // 捕获当前值

                                // 只处理有效设备
                                DeviceType deviceType;
                                try
                                {
                                    deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);
                                }
                                catch (Exception)
                                {
                                    // Released here because no task is started for a device whose
                                    // name is not a DeviceType.
                                    semaphore.Release();
                                    continue;
                                }

                                // 启动查询任务（不等待）
                                var deviceTask = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // 发送查询命令
                                        if (mainStep == MAINSTEP.QUERYSTATEING || mainStep == MAINSTEP.IDE)
                                        {
                                            //通用功能,发送空数据包，并且所有开关协议默认开启
                                            var data = DYDataPacketBuilder.CreateDeviceControlPacket(currentDeviceId,
                                                PacketType.CALL, deviceType, DeviceCmdType.STATE, cmddata);

                                            // A query is sent only while mainStep is QUERYSTATEING
                                            // or IDE, so steps such as an EQ query or a settings
                                            // push stop polling without cancelling it. The reply
                                            // is not inspected here.
                                            await CCommonInfo.WiredArrayCommunication.SendMessageAndWaitForResponseAsync(
                                                data, isControlCommand: false);

                                        }

                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Cancellation is rethrown so that WhenAll ends the round
                                        // as cancelled; any other error affects only this device.
                                        throw;
                                    }
                                    catch (Exception)
                                    {
                                        // 单个设备出错不影响整体
                                    }
                                    finally
                                    {
                                        semaphore.Release();
                                    }
                                }, token);

                                deviceTasks.Add(deviceTask);

                                // 设备间延迟
                                if (delayBetweenDevices > 0)
                                {
                                    // Starts are spaced by delayBetweenDevices, so a round of n
                                    // devices takes at least n times that delay before it waits on
                                    // the results.
                                    await Task.Delay(delayBetweenDevices, token);
                                }
                            }
                            // 等待本轮所有设备查询完成
                            await Task.WhenAll(deviceTasks);

                            //计算本轮耗时
                            var cycleExecutionTime = (DateTime.Now - cycleStartTime).TotalMilliseconds;

                            // 确保最小间隔
                            int actualInterval = Math.Max(queryIntervalMs, (int)(cycleExecutionTime + 50));
                            // Rounds begin at least queryIntervalMs apart, with at least 50 ms of
                            // rest after each. With an interval of 500: a 120 ms round gives
                            // max(500, 170) = 500, so it waits 380 ms; a 600 ms round gives 650,
                            // so it waits 50 ms.
                            if (cycleExecutionTime < actualInterval)
                            {
                                await Task.Delay((int)(actualInterval - cycleExecutionTime), token);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled delay, wait or device task ends the loop here.
                            break;
                        }
                        catch (Exception)
                        {
                            // Other errors retry after 100 ms. If the token is cancelled during
                            // this delay, the exception leaves the loop, and the outer catch
                            // handles it.
                            await Task.Delay(100, token);
                        }
                    }
                }, token);

                // Awaiting the loop means this method's task completes only after the loop stops;
                // the QUERYSTATE step does not await it.
                await _currentQueryTask;
            }
            catch (OperationCanceledException)
            {
                // 正常取消，不记录为错误
                return;
            }
            catch (Exception)
            {
            }
            finally
            {
                // 清理资源
                lock (_queryTaskLock)
                {
                    // The CTS and the task are cleared under the lock after the loop ends, unless a
                    // later start has already put its own in their place.
                    if (_queryTaskCts == queryCts)
                    {
                        // The fields are cleared only while they still hold this call's source, so
                        // a loop that ends late cannot remove the fields of a newer start.
                        _queryTaskCts?.Dispose();
                        _queryTaskCts = null;
                        _currentQueryTask = null;
                    }
                }

                // Reached on both normal and cancelled endings, because the return in the catch
                // still runs finally.
                Console.Out.Flush(); // 确保刷新输出
             }
        }

        /// <summary>
        /// 强制停止查询任务（确保任务完全停止）
        /// </summary>
        private void CancelDeviceStatusQueryTask()
        {
            // The lock is reentrant, so this is also safe to call from within the start method's
            // locked block.
            lock (_queryTaskLock)
            {
                // Nothing is running, so there is nothing to cancel or clean up.
                if (_queryTaskCts == null)
                    return;

                try
                {
                    // 如果任务正在运行，先取消
                    if (!_queryTaskCts.IsCancellationRequested)
                    {
                        // Cancelling first lets the loop's delays and waits throw, so it can end
                        // within the wait below.
                        _queryTaskCts.Cancel();

                        // 等待任务完成（最多等待2秒）
                        if (_currentQueryTask != null)
                        {
                            try
                            {
                                // This blocks the calling thread for up to 2 seconds; a timeout or
                                // a faulted task is ignored, and the fields are cleared
                                // regardless.
                                _currentQueryTask.WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
                            }
                            catch (TimeoutException)
                            {
                            }
                            catch (Exception)
                            {
                                // 忽略等待异常
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略取消异常
                }
                finally
                {
                    // 清理资源
                    _queryTaskCts?.Dispose();
                    // Once these are null, the old loop's finally block sees a different source
                    // and leaves the fields to whichever start comes next.
                    _queryTaskCts = null;
                    _currentQueryTask = null;
                    System.Console.Out.Flush();
               
                }
            }
        }
        #endregion

        #region 均衡状态查询
        /// <summary>
        /// Requests all eight A-channel EQ bands from the selected device as four pair queries,
        /// without waiting for replies. The tick's QUERYEQING case then waits for the four pair
        /// flags or for the timeout.
        /// </summary>
        private void SendEQStateQuery()
        {
            // This is set before the early return below, which then overrides it with QUERYEQEND.
            mainStep = MAINSTEP.QUERYEQING;

            // The flags and the start time are reset before sending, so a reply from an earlier
            // query cannot count, and the timeout is measured from now.
            eqUpdated1 = false;
            eqUpdated2 = false;
            eqUpdated3 = false;
            eqUpdated4 = false;
            _eqQueryStartTime = DateTime.Now;

            DeviceModel? deviceselect = CCommonInfo.DeviceSelected;
            // With no device selected, or an offline one, nothing is sent and the query ends.
            if (deviceselect == null || !deviceselect.bOnline)
            {
                mainStep = MAINSTEP.QUERYEQEND;
                return;
            }
            byte nDeviceId = (byte)deviceselect.nDeviceID.Value;
            // A device name that is not a DeviceType name throws here. The timer tick's catch
            // absorbs that, and the query ends at its timeout.
            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), deviceselect.szDeviceName);

            //发送查询命令
            byte[] data = new byte[32];

            //发送均衡器状态查询命令
            if (mainStep == MAINSTEP.QUERYEQING)
            {
                // Each query carries a zeroed 32-byte payload, and a 50 ms sleep follows each
                // send, so the calling thread is blocked for about 200 ms in total.
                byte[] dataeq = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                    DeviceCmdType.EQ1EQ2, data);  //查询A路1&2均衡状态
                CCommonInfo.WiredArrayCommunication.SendMessage(dataeq, false);
                System.Threading.Thread.Sleep(50);

                dataeq = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                    DeviceCmdType.EQ3EQ4, data);  //查询A路3&4均衡状态
                CCommonInfo.WiredArrayCommunication.SendMessage(dataeq, false);
                System.Threading.Thread.Sleep(50);

                dataeq = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                    DeviceCmdType.EQ5EQ6, data);  //查询A路5&6均衡状态
                CCommonInfo.WiredArrayCommunication.SendMessage(dataeq, false);
                System.Threading.Thread.Sleep(50);

                dataeq = DYDataPacketBuilder.CreateDeviceControlPacket(nDeviceId, PacketType.CALL, deviceType,
                    DeviceCmdType.EQ7EQ8, data);  //查询A路7&8均衡状态
                CCommonInfo.WiredArrayCommunication.SendMessage(dataeq, false);
                System.Threading.Thread.Sleep(50);
            }
        }

        #endregion

        #region 搜索在线设备

        /// <summary>
        /// 检查自动搜索到的设备是否已经添加，如果已经添加显示在线，未添加提示添加
        /// </summary>
        private void CheckOnlineDevice()
        {
            // Matches each found device to the configured devices by ID. If the type also matches,
            // the device is marked online with a fresh timestamp; if it does not, it is marked as
            // an ID conflict. Either way the found entry is flagged as known. Found devices that
            // no configured device claims are then added to the Free group.
            if (CCommonInfo.lstFindDevices.Count > 0)
            {
                for (int i = 0; i < CCommonInfo.lstFindDevices.Count; i++)
                {
                    //查找到的值
                    int nfinddeviceid = CCommonInfo.lstFindDevices[i].DeviceId;
                    // The type is reduced to its byte value so it can be compared with the
                    // configured device's type name.
                    byte finddevicetype = (byte)CCommonInfo.lstFindDevices[i].DeviceType;

                    for (int j = 0; j < CCommonInfo.lstDevices.Count; j++)
                    {
                        // Convert.ToInt32 turns a null ID into 0, so the check below skips
                        // configured devices without an ID.
                        int ndeviceid = Convert.ToInt32(CCommonInfo.lstDevices[j].nDeviceID);
                        string deviceType = CCommonInfo.lstDevices[j].szDeviceName;
                        if (ndeviceid > 0)
                        {
                            if (nfinddeviceid == ndeviceid)   //已经添加了该设备
                            {
                                if (CCommonInfo.CompareEnumNameByValue(finddevicetype, deviceType))   //当前设备ID与类型相同
                                {
                                    CCommonInfo.lstDevices[j].bOnline = true;         //设置设备上线
                                    // The 5-second offline check compares against this timestamp,
                                    // so a matched device stays online for at least that long.
                                    CCommonInfo.lstDevices[j].dtUDPTime = DateTime.Now;     //获取当前时间
                                }
                                else
                                {
                                    CCommonInfo.lstDevices[j].bIDConflict = true;
                                }

                                // A device with a type conflict is also flagged as known, so it is
                                // not added again as a new device.
                                CCommonInfo.lstFindDevices[i].bFindLocalDevice = true;
                            }
                        }
                    }
                }

                //未添加的设备
                List<FindDevice> lstFindDevices = CCommonInfo.lstFindDevices.Where(p => p.bFindLocalDevice == false).ToList();
                // Every unclaimed device goes into the expander named expanderFree; if that
                // expander or its StackPanel is missing, the device is skipped without notice.
                if (lstFindDevices.Count > 0)
                {
                    for (int i = 0; i < lstFindDevices.Count; i++)
                    {
                        int nfinddeviceid = lstFindDevices[i].DeviceId;

                        DeviceType finddevicetype = lstFindDevices[i].DeviceType;

                        string szdevicetype = finddevicetype.ToString();

                        string szclassName = "Free";
                        string szexpandname = "expander" + szclassName;

                        Expander? expander = null;

                        foreach (var item in ExpanderContainer.Items)
                        {
                            if (item is Expander exp && exp.Name == szexpandname)
                            {
                                expander = exp;
                                break;
                            }
                        }

                        if (expander == null)
                            continue;

                        //2. 获取内部 StackPanel
                        StackPanel? stackPanel = expander.Content as StackPanel;
                        if (stackPanel == null)
                            continue;

                        //加载设备至控件
                        AddDeviceToExpander(stackPanel, 0, 
                            szdevicetype, 1, true, nfinddeviceid, null, null);


                        //【4】累加计数
                        string nDevCount = expander.GetDeviceCount();
                        // The expander stores its count as text: "3" is parsed, incremented and
                        // written back as "4".
                        int ndevicecount = Convert.ToInt32(nDevCount);
                        expander.SetDeviceCount((ndevicecount + 1).ToString());
                    }
                }
            }

            // The next step is set even when nothing was found, so the tick always proceeds to
            // ONLINECHECKEND.
            mainStep = MAINSTEP.ONLINECHECKEND;
        }

        //检查设备是否在线
        private void CheckDeviceIsOnline()
        {

            // Only runs while the main model is online, and only in non-TCP mode; TCP devices are
            // not tracked by the UDP timestamp.
            if (!mainModel.bOnLine)
                return;

            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                return;

            DateTime currentTime = DateTime.Now;
            // A device last heard more than 5 seconds ago, or never heard, counts as offline: one
            // last heard 6 seconds ago flips to offline on this pass.
            DateTime offlineThreshold = currentTime.AddSeconds(-5); // 5秒阈值

            if (CCommonInfo.lstDevices == null)
                return;

            // 批量更新设备状态（减少集合访问次数）
            foreach (var device in CCommonInfo.lstDevices)
            {
                // A null ID passes this test, because a lifted comparison with null is false; only
                // IDs of 0 or below are skipped.
                if (!(device.nDeviceID <= 0))
                {
                    bool oldOnline = device.bOnline;
                    bool newOnline = device.dtUDPTime != null && device.dtUDPTime >= offlineThreshold;

                    //状态发生变化时才处理时间记录
                    if (oldOnline != newOnline)
                    {
                        device.bOnline = newOnline;

                        //设备变为离线：记录离线开始时间
                        if (oldOnline && !newOnline)
                        {
                            // Clearing the last check time makes the recovery probe's interval
                            // start from the offline moment.
                            device.dtOfflineTime = DateTime.Now;
                            device.dtLastCheckTime = default;
                        }
                        //设备从离线恢复
                        else if (!oldOnline && newOnline)
                        {
                            // The offline start time is cleared when the device comes back.
                            device.dtOfflineTime = default;
                        }
                    }
                    else
                    {
                        device.bOnline = newOnline;
                    }

                    //设备离线时检测是否恢复（发送指令）
                    if (!device.bOnline)
                    {
                        // Called without await for every offline device on every pass; the rate
                        // limits inside decide whether a probe is actually sent.
                        CheckOfflineDeviceRecoveryAsync(device);
                    }
                }
            }
        }

        /// <summary>
        /// 检查离线设备恢复
        /// </summary>
        private async Task CheckOfflineDeviceRecoveryAsync(DeviceModel device)
        {
            // A probe already in progress for this device is not started again.
            if (device.isChecking)
                return;

            //离线3秒开始检查
            if (device.dtOfflineTime is DateTime offlineTime &&
                (DateTime.Now - offlineTime).TotalSeconds < 3)
                return;

            //按离线时长调整检查的间隔
            double offlineSeconds = device.dtOfflineTime is DateTime ot ?
                (DateTime.Now - ot).TotalSeconds : 0;

            //离线30秒内每10秒检查一次，之后每5秒检查一次
            double checkInterval = offlineSeconds < 30 ? 10 : 5;

            //间隔检查
            if (device.dtLastCheckTime is DateTime lastCheck &&
                (DateTime.Now - lastCheck).TotalSeconds < checkInterval)
                return;

            // Timing example: a device that went offline 4 seconds ago and has no last check is
            // probed now, then again 10 seconds later; once offline for 30 seconds or more, it is
            // probed every 5 seconds.
            device.isChecking = true;
            device.dtLastCheckTime = DateTime.Now;

            //执行检查
            try
            {
                // The probe is a NoCmd packet with an empty payload, addressed to the device ID
                // with DeviceType.All. It is sent without waiting for a reply, so only a later
                // timestamp update can bring the device back online.
                byte[] data = new byte[0];
                var buildData = DYDataPacketBuilder.CreateDeviceControlPacket((byte)device.nDeviceID.Value,
                PacketType.CALL, DeviceType.All, DeviceCmdType.NoCmd, data);

                CCommonInfo.WiredArrayCommunication.SendMessage(buildData, false);

            }
            catch (TimeoutException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally, so a failed send does not block later probes.
                device.isChecking = false;
            }
        }

        /// <summary>
        /// 设备恢复时的处理
        /// </summary>
        private void OnDeviceRecovered(DeviceModel device)
        {
            //计算离线时长
            TimeSpan offlineDuration = device.dtOfflineTime is DateTime offlineTime ?
                DateTime.Now - offlineTime : TimeSpan.Zero;
        }

        /// <summary>
        /// 检查TCP搜索到的设备是否已经添加，并建立长连接
        /// </summary>
        private async Task CheckOnlineTCPDevice()
        {
            // Works like the serial check, but matched devices also get a long TCP connection, and
            // each configured device takes the IP it was found at. The type comparison uses the
            // TCP variant, and unclaimed devices are added using their text type and are also
            // connected.
            if (CCommonInfo.lstTCPFindDevices.Count > 0)
            {
                for (int i = 0; i < CCommonInfo.lstTCPFindDevices.Count; i++)
                {
                    //查找到的值
                    int nfinddeviceid = CCommonInfo.lstTCPFindDevices[i].DeviceId;
                    byte finddevicetype = (byte)CCommonInfo.lstTCPFindDevices[i].DeviceType;
                    string szipaddress = CCommonInfo.lstTCPFindDevices[i].szIpAddress;

                    for (int j = 0; j < CCommonInfo.lstDevices.Count; j++)
                    {

                        int ndeviceid = Convert.ToInt32(CCommonInfo.lstDevices[j].nDeviceID);
                        string deviceType = CCommonInfo.lstDevices[j].szDeviceName;
                        if (ndeviceid > 0)
                        {
                            if (nfinddeviceid == ndeviceid)   //已经添加了该设备
                            {
                                if (CCommonInfo.CompareEnumTCPNameByValue(finddevicetype, deviceType))   //当前设备ID与类型相同
                                {
                                    CCommonInfo.lstDevices[j].bOnline = true;         //设置设备上线

                                    // The device ID is narrowed to ushort for the long-connection
                                    // manager, with the fixed port from CCommonInfo.
                                    bool blong = await CCommonInfo.TcpLongManager.AddDeviceAsync(
                                        (ushort)ndeviceid,                // 设备ID
                                        szipaddress,             // 设备IP（参数传入）
                                        CCommonInfo.nTCPLongPort,                         // 固定端口
                                        10, 10
                                    );

                                    // A 20 ms pause between connections keeps the opens from
                                    // piling up when several devices match.
                                    await Task.Delay(20);
                                }
                                else
                                {
                                    // A type conflict is flagged, yet the IP address is still
                                    // recorded on the configured device below.
                                    CCommonInfo.lstDevices[j].bIDConflict = true;
                                }

                                //设置IP地址
                                CCommonInfo.lstDevices[j].szIpAddress = szipaddress;

                                //设置搜索设备
                                CCommonInfo.lstTCPFindDevices[i].bFindLocalDevice = true;
                            }
                        }
                    }
                }

                //未添加的设备
                List<TCPFindDevice> lstFindDevices = CCommonInfo.lstTCPFindDevices.Where(p => p.bFindLocalDevice == false).ToList();
                if (lstFindDevices.Count > 0)
                {
                    for (int i = 0; i < lstFindDevices.Count; i++)
                    {
                        int nfinddeviceid = lstFindDevices[i].DeviceId;

                        DeviceType finddevicetype = lstFindDevices[i].DeviceType;

                        string szdeviceipaddress = lstFindDevices[i].szIpAddress;
                        // Unlike the serial path, the text type from the search result is used,
                        // not the enum name.
                        string szdevicetype = lstFindDevices[i].szDeviceType;

                        string szclassName = "Free";
                        string szexpandname = "expander" + szclassName;

                        Expander? expander = null;

                        foreach (var item in ExpanderContainer.Items)
                        {
                            if (item is Expander exp && exp.Name == szexpandname)
                            {
                                expander = exp;
                                break;
                            }
                        }

                        // If the expanderFree group or its StackPanel is missing, the device is
                        // neither shown nor connected.
                        if (expander == null)
                            continue;

                        //2. 获取内部 StackPanel
                        StackPanel? stackPanel = expander.Content as StackPanel;
                        if (stackPanel == null)
                            continue;

                        //加载设备至控件
                        AddDeviceToExpander(stackPanel, 0, szdevicetype, 
                            1, true, nfinddeviceid, null, null);

                        //开启长连接
                        bool blong = await CCommonInfo.TcpLongManager.AddDeviceAsync(
                                        (ushort)nfinddeviceid,                // 设备ID
                                        szdeviceipaddress,             // 设备IP（参数传入）
                                        CCommonInfo.nTCPLongPort,                         // 固定端口
                                        10, 10
                                    );

                        //【4】累加计数
                        string nDevCount = expander.GetDeviceCount();
                        // The count is updated only after the long connection call returns,
                        // whether or not it succeeded.
                        int ndevicecount = Convert.ToInt32(nDevCount);
                        expander.SetDeviceCount((ndevicecount + 1).ToString());
                    }
                }
            }

            // As in the serial check, ONLINECHECKEND is set even when no device was found.
            mainStep = MAINSTEP.ONLINECHECKEND;
        }


        #endregion



        #endregion
    }
}
