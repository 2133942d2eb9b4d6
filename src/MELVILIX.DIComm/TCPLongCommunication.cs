/*
 * Keeps one persistent TCP client connection to a device, writes outgoing message bytes and splits
 * incoming bytes into framed packets that are raised as events. ConnectAsync stores the parameters
 * and calls InternalConnectAsync, which tears down any earlier connection, creates a fresh
 * instance cancellation source, connects with a timeout and starts ReceiveLoop on the thread pool.
 * ReceiveLoop appends each read to the shared _receiveBuffer under _bufferLock, cuts out complete
 * frames and turns each frame into a TCPCommMessage for MessageReceived. Connect, send and receive
 * failures start StartReconnect in the background, which calls InternalConnectAsync again up to
 * MaxReconnectAttempts times; _isReconnecting keeps two cycles from running at once.
 * DisconnectAsync and Dispose cancel the instance source, wait briefly for the receive task and
 * close the stream and client.
 */
using System.Net.Sockets;
using static MELVILIX.BLService.TCPWACommunication;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// TCP长连接通信实现
    /// </summary>
    public class TCPLongCommunication : DICommInter<TCPCommMessage>, IDisposable
    {
        /// <summary>
        /// Replaced on every connect attempt and set to null by CleanupConnection.
        /// </summary>
        private TcpClient? _tcpClient;
        private NetworkStream? _networkStream;
        /// <summary>
        /// Read again by every reconnect attempt for address, port, MaxReconnectAttempts and
        /// ReconnectInterval.
        /// </summary>
        public TCPLongCommParams? _connectionParams;
        /// <summary>
        /// One source per connection; cancelling it ends ReceiveLoop, and in the connect failure
        /// path a live, uncancelled source is what allows a reconnect.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _receiveTask;
        /// <summary>
        /// When this elapses the connect throws OperationCanceledException, which is reported as a
        /// cancellation and schedules no reconnect of its own.
        /// </summary>
        private readonly int _connectTimeoutMs = 5000; // 连接超时时间（毫秒）
        private readonly int _receiveTimeoutMs = 600000; // 接收超时时间（毫秒）
        /// <summary>
        /// A write or flush that passes 30 seconds is reported as a send timeout without starting a
        /// reconnect.
        /// </summary>
        private readonly int _sendTimeoutMs = 30000; // 发送超时时间（毫秒）
        private int _reconnectAttempts;
        private volatile bool _isReconnecting;
        private volatile bool _disposed;
        private readonly object _tokenLock = new object(); // token操作专用锁
        /// <summary>
        /// Capacity of one, so concurrent senders write whole messages one after another instead of
        /// interleaving bytes on the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1, 1);
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Carries partial frames from one read to the next; only touched while holding
        /// _bufferLock.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        private readonly object _bufferLock = new object();
        public string CommType => ConnectType.TCP.ToString();
        public CommStatus Status { get; private set; }

        /// <summary>
        /// Both conditions must hold, so DisconnectAsync setting Status makes this false before the
        /// socket is actually closed.
        /// </summary>
        public bool IsConnected => _tcpClient?.Connected == true && Status == CommStatus.Connected;
        public event EventHandler<CommErrorEventArgs>? Error;
        public event EventHandler<CommStatusChangedEventArgs>? StatusChanged;
        public event EventHandler<TCPCommMessage>? MessageReceived;
        public event EventHandler<TCPCommMessage>? MessageSent;

        public TCPLongCommunication()
        {
            
        }

        /// <summary>
        /// 连接到设备（同步方法，内部调用异步）
        /// </summary>
        public bool Connect(CommParams parameters)
        {
            // Blocks the calling thread until the asynchronous connect finishes.
            return ConnectAsync(parameters).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步连接到设备
        /// </summary>
        public async Task<bool> ConnectAsync(CommParams parameters, CancellationToken cancellationToken = default)
        {
            if (parameters is not TCPLongCommParams tcpParams)
            {
                throw new ArgumentException("参数必须是 TCPLongCommParams 类型", nameof(parameters));
            }
            // Stored before the checks below, so even a call that returns early replaces the
            // parameters used by later reconnects.
            _connectionParams = tcpParams;
            // The lock only covers the checks: an existing connection returns true, and a running
            // reconnect cycle returns false without a new attempt.
            lock (_connectionLock)
            {
                if (IsConnected)
                {
                    return true;
                }

                if (_isReconnecting)
                {
                    return false;
                }
            }

            return await InternalConnectAsync(cancellationToken);
        }

        private async Task<bool> InternalConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Stops any previous receive loop and closes the old socket; it also disposes and
                // clears the instance source, so a new one is made just below.
                CleanupConnection();
                lock (_tokenLock)
                { // 线程安全创建token
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                    // The parameter is replaced by a linked token, so either the caller's token or
                    // a later Cancel of the instance source aborts this connect.
                    cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        _cancellationTokenSource.Token).Token;
                }
                _tcpClient = new TcpClient();
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectCts.CancelAfter(_connectTimeoutMs);

                await _tcpClient.ConnectAsync(_connectionParams.szIP, _connectionParams.nPort, connectCts.Token);
                
                //进行socket通信
                if (_tcpClient == null)
                {
                    return false;
                }

                _networkStream = _tcpClient.GetStream();
                Status = CommStatus.Connected;
                // Counter resets on success and at the start of each reconnect cycle, so each
                // cycle gets the full MaxReconnectAttempts budget.
                _reconnectAttempts = 0;

                CancellationToken receiveToken;
                lock (_tokenLock)
                {
                    // The receive loop gets only the instance token, so cancelling the caller's
                    // token after a successful connect does not stop receiving.
                    receiveToken = _cancellationTokenSource?.Token ?? CancellationToken.None;
                }
                
                // 启动接收数据
                if (!receiveToken.IsCancellationRequested)
                {
                    _receiveTask = Task.Run(() => ReceiveLoop(receiveToken), receiveToken);
                }

                // Raised after the receive task has been started, so handlers see a connection
                // that is already reading.
                OnStatusChanged(new CommStatusChangedEventArgs(CommStatus.Connected,
                    $"长连接已建立 {_connectionParams.szIP}:{_connectionParams.nPort}"));

                return true;
            }
            catch (OperationCanceledException)
            {
                // Also reached when the five-second connect timeout fires; inside a reconnect
                // cycle this counts as one failed attempt.
                OnError(new CommErrorEventArgs("连接操作被取消"));
                return false;
            }
            catch (Exception ex)
            {
                OnError(new CommErrorEventArgs("连接失败: " + ex.Message));

                // 连接失败时尝试重连
                bool shouldReconnect;
                lock (_tokenLock)
                {
                    // True when the source created above has not been cancelled, for example by
                    // DisconnectAsync during the attempt.
                    shouldReconnect = _cancellationTokenSource != null &&
                                      !_cancellationTokenSource.IsCancellationRequested;
                }

                if (shouldReconnect)
                {
                    // During a reconnect cycle this call returns at once because _isReconnecting
                    // is already set, so the failure only counts as one attempt of the running
                    // cycle.
                    _ = Task.Run(() => StartReconnect()); // 使用默认token
                }

                return false;
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            DisconnectAsync().GetAwaiter().GetResult();
        }

        public async Task DisconnectAsync()
        {
            // After Dispose this is a no-op.
            if (_disposed) return;

            // Set first so that IsConnected turns false at once: new sends are rejected and a
            // reconnect loop exits at its next status check.
            Status = CommStatus.Disconnected;
            _cancellationTokenSource?.Cancel();

            CleanupConnection();
            OnStatusChanged(new CommStatusChangedEventArgs(CommStatus.Disconnected, "长连接已断开"));
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        public bool SendMessage(TCPCommMessage message)
        {
            return SendMessageAsync(message).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步发送消息
        /// </summary>
        public async Task<bool> SendMessageAsync(TCPCommMessage message, CancellationToken cancellationToken = default)
        {
            // Checked before waiting on the semaphore so that sends fail immediately when there is
            // no connection.
            if (!IsConnected || _disposed)
            {
                OnError(new CommErrorEventArgs("连接未建立"));
                return false;
            }

            // Awaited outside the try, so a cancelled wait throws without releasing a slot that
            // was never taken.
            await _sendSemaphore.WaitAsync(cancellationToken);

            try
            {
                // Checked again because the connection may have dropped while this send waited for
                // an earlier one.
                if (!IsConnected)
                {
                    return false;
                }

                // 创建发送超时
                using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                sendCts.CancelAfter(_sendTimeoutMs);

                // The whole Data array is written as is; framing of outgoing bytes is left to the
                // caller.
                await _networkStream!.WriteAsync(message.Data, sendCts.Token);
                await _networkStream.FlushAsync(sendCts.Token);

                OnMessageSent(message);
                return true;
            }
            catch (OperationCanceledException ex)
            {
                // Covers both the send timeout and the caller's token; neither one starts a
                // reconnect.
                OnError(new CommErrorEventArgs("发送超时"));
                return false;
            }
            catch (Exception ex)
            {
                OnError(new CommErrorEventArgs("发送失败: " + ex.Message));
                // Any other write error is treated as a broken connection and starts a background
                // reconnect.
                _ = Task.Run(() => StartReconnect());
                return false;
            }
            finally
            {
                _sendSemaphore.Release();
            }
        }

        /// <summary>
        /// 异步接收数据循环
        /// </summary>
        private async Task ReceiveLoop(CancellationToken cancellationToken)
        {
            // A single read may hold part of a frame or several frames; the shared buffer joins
            // them.
            var buffer = new byte[4096];

            try
            {
                while (!cancellationToken.IsCancellationRequested && IsConnected)
                {
                    using var receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    receiveCts.CancelAfter(_receiveTimeoutMs);

                    // A read that sees no data for _receiveTimeoutMs (ten minutes) is cancelled;
                    // as the instance token is not, it is reported and reconnected below like any
                    // other receive failure.
                    int bytesRead = await _networkStream!.ReadAsync(buffer, receiveCts.Token);

                    // Zero bytes means the peer closed the stream; it is reported and reconnected
                    // below.
                    if (bytesRead == 0)
                    {
                        // 连接被远程关闭
                        throw new IOException("连接被远程关闭");
                    }
                    // Parsing and MessageReceived handlers run while this lock is held on the
                    // receive task, so a slow handler delays the next read.
                    lock (_bufferLock)
                    {
                        for (int i = 0; i < bytesRead; i++)
                        {
                            _receiveBuffer.Add(buffer[i]);
                        }
                        ProcessBufferedMessages();
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // 正常取消，不需要处理
            }
            catch (Exception ex)
            {
                // Errors raised after a Disconnect or a new connect has cancelled the token are
                // dropped without a report or reconnect.
                if (!cancellationToken.IsCancellationRequested)
                {
                    OnError(new CommErrorEventArgs("接收数据异常: " + ex.Message));
                    _ = Task.Run(() => StartReconnect());
                }
            }
        }

        /// <summary>
        /// Loops until no complete frame is left, so one read can raise several messages.
        /// </summary>
        private void ProcessBufferedMessages()
        {
            while (true)
            {
                byte[] completePacket = ExtractCompletePacket();
                if (completePacket == null)
                {
                    break; // 没有完整数据包，退出循环
                }

                ProcessReceivedMessage(completePacket);
            }
        }

        /// <summary>
        /// Frame layout: SOF, two-byte device id, packet type, command, data length at byte 5, the
        /// data, then two trailing bytes, the last being EOF; returns null when no complete frame
        /// is buffered.
        /// </summary>
        private byte[] ExtractCompletePacket()
        {
            // Fewer than 8 buffered bytes are left for the next read.
            while (_receiveBuffer.Count >= 8)
            {
                // 查找数据包头
                int headerIndex = -1;
                for (int i = 0; i < _receiveBuffer.Count; i++)
                {
                    if (_receiveBuffer[i] == DYDataPacket.SOF)
                    {
                        headerIndex = i;
                        break;
                    }
                }
                if (headerIndex == -1)
                {
                    // No SOF anywhere means none of the buffered bytes can start a frame, so all
                    // of them are dropped.
                    _receiveBuffer.Clear(); // 丢弃无数据头
                    return null;
                }
                // 丢弃数据头前的垃圾数据
                if (headerIndex > 0)
                {
                    // Bytes before the header are dropped, so the frame now starts at index 0.
                    _receiveBuffer.RemoveRange(0, headerIndex);
                }

                // Trimming may leave fewer bytes than the header needs.
                if (_receiveBuffer.Count < 6)
                {
                    return null;
                }
    

                //获取数据读取的长度值
                int dataLen = _receiveBuffer[5];

                // A length outside 1 to 250 marks a false header; only that one byte is dropped
                // and the scan restarts, so a real header later in the buffer is still found.
                if (dataLen < 1 || dataLen > 250)
                {
                    _receiveBuffer.RemoveAt(0); // 丢弃无效数据包
                    continue;
                }

                //判断数据是否足够
                int packetLength = 6 + dataLen + 2;

                if (_receiveBuffer.Count < packetLength)
                {
                    return null; // 数据不足，等待更多数据
                }
                    //双重验证：检查包尾是否为0x59
                if (_receiveBuffer[packetLength - 1] != DYDataPacket.EOF)
                {
                    // Dropping one byte lets the next SOF in the buffer be tried as a frame start.
                    _receiveBuffer.RemoveAt(0); // 不是完整包，丢弃
                    continue;
                }

                byte[] completePacket = new byte[packetLength];
                for (int i = 0; i < packetLength; i++)
                {
                    completePacket[i] = _receiveBuffer[i];
                }

                // Only the consumed frame is removed; any bytes after it stay for the next pass.
                _receiveBuffer.RemoveRange(0, packetLength);
                return completePacket;
            }

            return null;
        }


        /// <summary>
        /// 处理接收到的消息
        /// </summary>
        private void ProcessReceivedMessage(byte[] bReceiveData)
        {
            try
            {
                // An empty array raises no message.
                if (bReceiveData.Length == 0)
                {
                    return;
                }

                // 检查包头是否正确，判断是否私有类型
                if (bReceiveData[0] == DYDataPacket.SOF)
                {
                    string ipAddress = "localhost"; // 默认值，根据实际情况获取
                    int port = 0; // 默认值，根据实际情况获取

                    byte[] deviceIdBytes = new byte[2];
                    // Bytes 1 and 2 are read big-endian: 0x01 followed by 0x02 gives device id 258
                    // on any CPU.
                    deviceIdBytes[0] = bReceiveData[1];
                    deviceIdBytes[1] = bReceiveData[2];
                    // 为了保证在不同 CPU 端序上的一致性，如果是小端，需要颠倒顺序（反转）数组
                    // 如果是大端，得到的就是原始 int 数值
                    if (BitConverter.IsLittleEndian)
                    {
                        System.Array.Reverse(deviceIdBytes);
                    }

                    ushort deviceId = BitConverter.ToUInt16(deviceIdBytes, 0);

                    // Byte 3 is cast without a range check, so unknown values pass through as
                    // plain numbers.
                    MELVILIX.BLService.TCPWACommunication.PacketType ePacketType =
                        (MELVILIX.BLService.TCPWACommunication.PacketType)bReceiveData[3];

                    byte cmdType = bReceiveData[4];

                    byte dataLen = bReceiveData[5];

                    // The payload starts at index 6; the two trailing bytes are not part of Data.
                    byte[] data = new byte[dataLen];
                    // For frames from ExtractCompletePacket the length always fits; a shorter
                    // array would leave data zero-filled instead of throwing.
                    if (dataLen > 0 && bReceiveData.Length >= 6 + dataLen)
                    {
                        Array.Copy(bReceiveData, 6, data, 0, dataLen);
                    }


                    TCPCommMessage comMessage = new TCPCommMessage
                    {
                        DeviceId = deviceId,
                        PacketType = ePacketType,
                        CmdType = cmdType,
                        DataLen = dataLen,
                        Data = data,
                        IPAddress = ipAddress,
                        Port = port,
                        IPDestination = "PC",
                        Priority = MessagePriority.High,
                        NeedResponse = false,
                    };
                    OnMessageReceived(comMessage);
                }
                else
                {
                    TCPCommMessage comMessage = new TCPCommMessage
                    {
                        Data = bReceiveData,
                        Priority = MessagePriority.High,
                        NeedResponse = false,
                        IPDestination = "PC" 
                    };
                    OnMessageReceived(comMessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from MessageReceived handlers are caught here and reported through
                // Error, so they do not end the receive loop.
                OnError(new CommErrorEventArgs("处理接收消息异常: " + ex.Message, ex));
            }
        }

        /// <summary>
        /// 开始重连
        /// </summary>
        private async Task StartReconnect()
        {
            // A quick check outside the lock; the check under the lock below settles races between
            // threads.
            if (_disposed || _isReconnecting)
                return;

            // Checking and setting the flag under one lock lets only a single reconnect cycle run
            // at a time.
            lock (_connectionLock)
            {
                if (_isReconnecting)
                    return;
                _isReconnecting = true;
            }

            try
            {
                Status = CommStatus.Reconnecting;
                // The counter restarts here, so each cycle gets the full number of attempts.
                _reconnectAttempts = 0;
                OnStatusChanged(new CommStatusChangedEventArgs(CommStatus.Reconnecting, "开始重连"));

                // Stops when attempts reach MaxReconnectAttempts, the object is disposed or
                // Disconnect is called; if
                // MaxReconnectAttempts is zero or less, no attempt is made and Disconnected is
                // reported at once.
                while (_reconnectAttempts < _connectionParams.MaxReconnectAttempts && !_disposed)
                {
                    // A Disconnect while waiting between attempts ends the cycle.
                    if (Status != CommStatus.Reconnecting) return;
                    _reconnectAttempts++;

                    // Called without a caller token; on success the new receive loop is already
                    // running and the finally block clears the flag.
                    if (await InternalConnectAsync())
                    {
                        // 重连成功
                        return;
                    }

                    // No wait follows the last failed attempt; for example, 3 attempts with an
                    // interval of 5 make up to three tries with two 5-second waits.
                    if (_reconnectAttempts < _connectionParams.MaxReconnectAttempts)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_connectionParams.ReconnectInterval));
                    }
                }

                // Reached only after the attempts run out or the object is disposed.
                Status = CommStatus.Disconnected;
                OnStatusChanged(new CommStatusChangedEventArgs(CommStatus.Disconnected, "重连失败"));
                OnError(new CommErrorEventArgs("达到最大重连次数，停止重连"));
            }
            finally
            {
                // Runs on success, failure and early return alike, so a later failure can start a
                // new cycle.
                _isReconnecting = false;
            }
        }

        /// <summary>
        /// 清理连接资源
        /// </summary>
        private void CleanupConnection()
        {
            try
            {
                lock (_tokenLock)
                { // 线程安全取消
                    // Cancelled first so that the pending ReadAsync ends before its stream is
                    // closed.
                    _cancellationTokenSource?.Cancel();
                }

                if (_receiveTask != null && !_receiveTask.IsCompleted)
                {
                    try
                    {
                        // Waits at most one second; cleanup continues even if the loop has not
                        // finished.
                        _receiveTask.Wait(1000);
                    }
                    catch (AggregateException)
                    {
                    }
                }

                // The stream is closed before the client that owns its socket.
                _networkStream?.Close();
                _networkStream?.Dispose();
                _networkStream = null;

                _tcpClient?.Close();
                _tcpClient?.Dispose();
                _tcpClient = null;

                lock (_tokenLock)
                { // 线程安全释放
                    // Cleared so that the next InternalConnectAsync creates a fresh source.
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// After this, events are still raised but reach no subscriber.
        /// </summary>
        public void ClearEventHandlers()
        {
            MessageReceived = null;
            MessageSent = null;
            Error = null;
            StatusChanged = null;
        }

        /// <summary>
        /// DisconnectAsync runs before _disposed is set because it returns at once when _disposed
        /// is already true.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            DisconnectAsync().GetAwaiter().GetResult();
            _disposed = true;
            // Later SendMessageAsync calls return false at their _disposed check without touching
            // the disposed semaphore.
            _sendSemaphore?.Dispose();
        }

        /// <summary>
        /// These raisers run handlers synchronously on the raising thread: the caller, the receive
        /// task or a reconnect task.
        /// </summary>
        protected virtual void OnError(CommErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }

        protected virtual void OnStatusChanged(CommStatusChangedEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        protected virtual void OnMessageReceived(TCPCommMessage message)
        {
            MessageReceived?.Invoke(this, message);
        }

        protected virtual void OnMessageSent(TCPCommMessage message)
        {
            MessageSent?.Invoke(this, message);
        }
        
        /// <summary>
        /// This class does not send raw bytes; sending goes through SendMessageAsync with a
        /// TCPCommMessage.
        /// </summary>
        public void SendMessage(byte[] data, bool isControlCommand = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Request-and-response waiting is not offered by this class and always throws
        /// NotSupportedException.
        /// </summary>
        public Task<TCPCommMessage> SendMessageAndWaitForResponseAsync(byte[] data, int timeoutMs = 1000,
            bool isControlCommand = false)
        {
            throw new NotSupportedException();
        }
    }
}
