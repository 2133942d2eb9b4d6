/*
 * Drives a serial link to devices that exchange fixed-length frames beginning 0x52 0x53 and ending
 * in END_MARK. Outgoing frames go into a lock-guarded priority queue that a single background send
 * loop drains, pausing 20 ms before each write. A caller that waits for a reply registers a
 * TaskCompletionSource keyed by the device ID in byte 2 of its frame. Incoming bytes arrive
 * through the SerialPort DataReceived event and are appended to a shared buffer, which is cut into
 * frames under the buffer lock. Each parsed frame completes the waiter for its device ID and
 * raises MessageReceived. Connect must run before any send, and Disconnect stops the loop, cancels
 * waiters and clears both the queue and the buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELVILIX.BLService;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// 串口通讯参数实现
    /// </summary>
    public class SerialCommParams : CommParams
    {
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>
        /// With no initializer, Parity starts at Parity.None, the enum's zero value.
        /// </summary>
        public Parity Parity { get; set; }
        public int ReadTimeout { get; set; } = 500;
        public int WriteTimeout { get; set; } = 500;

        public override string CommType => "Serial";

        /// <summary>
        /// The COM1/9600 defaults are always replaced here, because this is the only constructor.
        /// </summary>
        public SerialCommParams(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
        }
    }

    /// <summary>
    /// Implements DICommInter&lt;CommMessage&gt; over one SerialPort field, which Connect creates
    /// and Disconnect disposes and sets to null.
    /// </summary>
    public class SerialCommunication : DICommInter<CommMessage>, IDisposable
    {
        private SerialPort _serialPort;
        /// <summary>
        /// Created in Connect. Its token stops SendTaskAsync and is linked into every waiting send,
        /// so cancelling it in Disconnect ends both.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _sendTask;
        private CommStatus _status;

        // 消息队列（按优先级）
        private readonly object _queueLock = new object();
        /// <summary>
        /// Guarded by _queueLock because callers enqueue from any thread while SendTaskAsync
        /// dequeues. PriorityQueue hands out the lowest priority number first and does not promise
        /// enqueue order among equal priorities.
        /// </summary>
        private readonly PriorityQueue<CommMessage, int> _sendQueue = new PriorityQueue<CommMessage, int>();

        // 响应等待队列：DeviceId -> TaskCompletionSource
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<CommMessage>> _pendingResponses = new();
        
        // 数据接收缓冲区
        private readonly object _receiveBufferLock = new object();
        /// <summary>
        /// Holds bytes received but not yet framed. Touch it only under _receiveBufferLock.
        /// ProcessReceivedData can replace it with a new list, so code must lock the lock object,
        /// not this list.
        /// </summary>
        private List<byte> _receiveBuffer = new List<byte>();
        private byte _previousByte = 0; // 用于跨包匹配 52 53 头
        
        // 用于阻塞式发送的信号量
        private readonly SemaphoreSlim _sendSemaphore = new SemaphoreSlim(1, 1);

        // 数据可用信号 - 替代Task.Delay轮询
        private readonly ManualResetEventSlim _dataAvailableEvent = new ManualResetEventSlim(false);

        /// <summary>
        /// 通讯类型标识
        /// </summary>
        public string CommType => "Serial";

        /// <summary>
        /// 通讯状态
        /// </summary>
        public CommStatus Status
        {
            get => _status;
            private set
            {
                // Events fire only on a real change, so setting Error twice in a row raises one
                // event, while a successful Connect raises Connecting and then Connected.
                if (_status != value)
                {
                    _status = value;
                    OnStatusChanged(new CommStatusChangedEventArgs(_status));
                }
            }
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => Status == CommStatus.Connected && (_serialPort?.IsOpen ?? false);

        /// <summary>
        /// 通讯错误事件
        /// </summary>
        public event EventHandler<CommErrorEventArgs> Error;

        /// <summary>
        /// 通讯状态变更事件
        /// </summary>
        public event EventHandler<CommStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// 收到数据包事件
        /// </summary>
        public event EventHandler<CommMessage> MessageReceived;


        public SerialCommunication()
        {
        }

        /// <summary>
        /// 获取可用串口列表
        /// </summary>
        public List<string> GetComList()
        {
            // Copies the names from SerialPort.GetPortNames into a new list; an empty list means
            // no port was reported.
            var portsList = new List<string>();
            foreach (string item in SerialPort.GetPortNames())
            {
                portsList.Add(item);
            }
            return portsList;
        }

        /// <summary>
        /// 连接串口
        /// </summary>
        public bool Connect(CommParams parameters)
        {
            // Any other CommParams subtype is rejected with an Error event and false, and the
            // current connection is left untouched.
            if (parameters is not SerialCommParams serialParams)
            {
                OnError(new CommErrorEventArgs("无效的连接参数类型，需要SerialCommParams"));
                return false;
            }

            try
            {
                // Reconnecting tears down the old port, send task and pending waiters first, so
                // two ports and two senders never run at once, also when the port closed by itself.
                if (Status == CommStatus.Connected)
                {
                    Disconnect();
                }

                // Connecting is raised before the port is built, so StatusChanged subscribers see
                // it even if Open then fails and Error follows.
                Status = CommStatus.Connecting;

                _serialPort = new SerialPort
                {
                    PortName = serialParams.PortName,
                    BaudRate = serialParams.BaudRate,
                    DataBits = serialParams.DataBits,
                    StopBits = serialParams.StopBits,
                    Parity = serialParams.Parity,
                    ReadTimeout = serialParams.ReadTimeout,
                    WriteTimeout = serialParams.WriteTimeout
                };

                // 设置数据接收事件
                _serialPort.DataReceived += SerialPort_DataReceived;
                
                // Open can throw, for example when the port does not exist or is already in use;
                // the catch then disposes the half-built port and reports Error.
                _serialPort.Open();

                // The token source must exist before the send task starts, because SendTaskAsync
                // reads _cancellationTokenSource only once, when it begins.
                _cancellationTokenSource = new CancellationTokenSource();

                // 启动发送任务（接收事件已设置，不需要接收任务）
                _sendTask = Task.Run(() => SendTaskAsync());

                // Connected is set only after the send loop is running, so IsConnected turns true
                // only once queued messages can actually be written.
                Status = CommStatus.Connected;
                
                return true;
            }
            catch (Exception ex)
            {
                // When Open fails, no send task or token source has been created yet. The port is
                // disposed and set to null so IsConnected stays false.
                _serialPort?.Dispose();
                _serialPort = null;
                Status = CommStatus.Error;
                OnError(new CommErrorEventArgs($"连接串口失败: {ex.Message}", ex));
                return false;
            }
        }

        /// <summary>
        /// 串口数据接收事件处理（立即响应）
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // SerialPort raises this event on a secondary thread, and it can still run while
                // Disconnect is closing the port, so a null or closed port ends the handler
                // quietly.
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    return;
                }

                int bytesToRead = _serialPort.BytesToRead;
                if (bytesToRead <= 0)
                {
                    return;
                }

                // 读取所有可用数据
                byte[] data = new byte[bytesToRead];
                // Read may return fewer bytes than requested, so only the first bytesRead bytes
                // are appended.
                int bytesRead = _serialPort.Read(data, 0, bytesToRead);

                if (bytesRead > 0)
                {
                    // Appending and parsing share one lock, so two DataReceived calls cannot
                    // interleave frames. HandleReceivedMessage and every MessageReceived handler
                    // run while this lock is held, so a slow handler holds up the next receive.
                    lock (_receiveBufferLock)
                    {
                        _receiveBuffer.AddRange(data.Take(bytesRead));
                        // 立即处理接收到的数据
                        ProcessReceivedData();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading or parsing become Error events instead of escaping onto
                // the serial event thread.
                OnError(new CommErrorEventArgs($"接收数据异常: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// 异步连接串口
        /// </summary>
        public async Task<bool> ConnectAsync(CommParams parameters, CancellationToken cancellationToken = default)
        {
            // The token only stops the work from starting; once Connect begins, it runs to
            // completion regardless of cancellation.
            return await Task.Run(() => Connect(parameters), cancellationToken);
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // 取消事件订阅
                if (_serialPort?.IsOpen == true)
                {
                    // Unhooking before Close stops further DataReceived calls from reaching this
                    // instance and refilling the buffer that is cleared below.
                    _serialPort.DataReceived -= SerialPort_DataReceived;
                    _serialPort.Close();
                }

                // 等待任务结束
                _cancellationTokenSource?.Cancel();
                
                if (_sendTask != null)
                {
                    try
                    {
                        // Waits at most 1000 ms for SendTaskAsync to notice cancellation; if it
                        // has not ended by then, teardown continues anyway.
                        _sendTask.Wait(1000);
                    }
                    catch (AggregateException)
                    {
                        // 任务被取消时会抛出异常，忽略
                    }
                }

                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _sendTask = null;

                // Runs even when the port was already closed, so a port that closed by itself is
                // still disposed and set to null.
                _serialPort?.Dispose();
                _serialPort = null;

                // 取消所有等待中的响应
                foreach (var pending in _pendingResponses.Values)
                {
                    // Cancelled waiters make their SendMessageAndWaitForResponseAsync calls throw,
                    // because their own timeout has not fired; they do not get back the sent
                    // message.
                    pending.TrySetCanceled();
                }
                _pendingResponses.Clear();

                // 清空队列
                lock (_queueLock) { while (_sendQueue.TryDequeue(out _, out _)) { } }
                
                // 清空接收缓冲区
                lock (_receiveBufferLock)
                {
                    _receiveBuffer.Clear();
                }

                // Disconnected is reached only when every step above succeeded. An exception
                // instead sets Error, and the cleanup steps after the failing one are skipped.
                Status = CommStatus.Disconnected;
            }
            catch (Exception ex)
            {
                Status = CommStatus.Error;
                OnError(new CommErrorEventArgs($"断开连接时发生错误: {ex.Message}", ex));
            }
        }
        public async Task DisconnectAsync()
        {
            // Runs Disconnect on the thread pool because it can block for up to a second waiting
            // for the send task.
            await Task.Run(() => Disconnect());
        }

        /// <summary>
        /// 将消息加入发送队列
        /// </summary>
        private void EnqueueMessage(CommMessage message)
        {
            // The message is enqueued under the lock, then the event is set outside it to wake
            // SendTaskAsync. A Set that arrives while the loop is draining only makes its next
            // wait return at once.
            lock (_queueLock)
            {
                _sendQueue.Enqueue(message, message.Priority);
            }
            
            // 通知发送任务有新数据
            _dataAvailableEvent.Set();
        }

        /// <summary>
        /// 尝试从队列中取出消息（按优先级）
        /// </summary>
        private bool TryDequeueMessage(out CommMessage message)
        {
            lock (_queueLock)
            {
                // Count is checked under the same lock as Dequeue, so a concurrent Disconnect
                // emptying the queue cannot make Dequeue throw.
                if (_sendQueue.Count > 0)
                {
                    message = _sendQueue.Dequeue();
                    return true;
                }
            }
            message = null;
            return false;
        }

        /// <summary>
        /// 发送字节数据（异步，不等待响应）
        /// </summary>
        public void SendMessage(byte[] data, bool isControlCommand = false)
        {
            // Unlike the waiting send, this reports a missing connection through the Error event
            // and drops the data instead of throwing.
            if (!IsConnected)
            {
                OnError(new CommErrorEventArgs("串口未连接"));
                return;
            }

            // No ResponseTcs is set, so nothing waits for a reply. DeviceId stays 0, and the bytes
            // are sent exactly as given, with no length or checksum check.
            CommMessage message = new CommMessage
            {
                Data = data,
                Priority = isControlCommand ? MessagePriority.High : MessagePriority.Normal
            };

            // 加入发送队列
            EnqueueMessage(message);
        }

        /// <summary>
        /// 发送字节数据并等待响应（阻塞方法，等待直到收到响应或超时）
        /// </summary>
        /// <param name="data">要发送的数据</param>
        /// <param name="timeoutMs">响应超时时间（毫秒）</param>
        /// <param name="isControlCommand">是否为控制命令（高优先级）</param>
        /// <returns>收到的响应消息，超时返回发送的消息</returns>
        public async Task<CommMessage> SendMessageAndWaitForResponseAsync(byte[] data, int timeoutMs = 200, bool isControlCommand = false)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("串口未连接");
            }

            // 验证数据包格式：必须至少有前缀(0x52 0x53) + 设备ID
            if (data == null || data.Length < 3)
            {
                throw new ArgumentException("无效的数据包格式，长度不足");
            }

            // Byte 2 of the frame is the device ID, and replies are matched on the same byte. For
            // example, a request 52 53 05 … waits for the next complete frame whose byte 2 is 05,
            // whatever its command type.
            byte deviceId = data[2];

			CommMessage message = new CommMessage
            {
                Data = data,
                ResponseTcs = new TaskCompletionSource<CommMessage>(),
                TimeoutMs = timeoutMs,
                DeviceId = deviceId,
                Priority = isControlCommand ? MessagePriority.High : MessagePriority.Normal
            };

            // 注册等待响应（使用设备ID作为key）
            // 如果已存在则先移除旧的
            if (!_pendingResponses.TryAdd(deviceId, message.ResponseTcs))
            {
                // After a replacement, the earlier caller's source is no longer in the map, so
                // that caller ends only by its own timeout or by cancellation. Only one request
                // per device ID can receive a reply at a time.
                _pendingResponses.TryRemove(deviceId, out _);
                _pendingResponses.TryAdd(deviceId, message.ResponseTcs);
            }

            // 加入发送队列
            EnqueueMessage(message);

            try
            {
                // 等待响应或超时
                using var timeoutCts = new CancellationTokenSource(timeoutMs);
                // Linking with the connection's token means a Disconnect ends the wait at once;
                // when no connection token exists, only the timeout applies.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, _cancellationTokenSource?.Token ?? CancellationToken.None);

                try
                {
                    // WaitAsync stops waiting without cancelling ResponseTcs. An IOException set
                    // by the send loop after a failed write propagates from here.
                    return await message.ResponseTcs.Task.WaitAsync(linkedCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Only the timeout becomes a normal return: the caller gets back the same
                    // CommMessage it built, whose Data is the request. A cancellation from
                    // Disconnect or from the connection token is rethrown.
                    if (timeoutCts.IsCancellationRequested)
                    {
                        // 超时返回发送的消息
                        return message;
                    }
                    throw;
                }
            }
            finally
            {
                // 清理响应等待 (only this call's own waiter; a later request may have replaced it)
                _pendingResponses.TryRemove(new KeyValuePair<byte, TaskCompletionSource<CommMessage>>(deviceId, message.ResponseTcs));
            }
        }

        /// <summary>
        /// 广播消息（发送到设备ID 1-64）
        /// </summary>
        public void BroadcastMessage(byte[] data, bool isControlCommand = false)
        {
            if (!IsConnected)
            {
                OnError(new CommErrorEventArgs("串口未连接"));
                return;
            }

            // 广播到所有设备ID (1-64)
            for (byte deviceId = 1; deviceId <= 64; deviceId++)
            {
                // Each copy carries its device's ID, and so its own checksum.
                byte[] frame = (byte[])data.Clone();
                // Only byte 2 and the checksum byte change in each copy, so data must already be a
                // full frame at least CHECKSUM_POSITION + 1 bytes long.
                frame[2] = deviceId;
                frame[DYDataPacket.CHECKSUM_POSITION] = CalculateInfo.CalculateCheckCRC8(frame, 2, DYDataPacket.HEADER_LENGTH + DYDataPacket.DATA_LENGTH - 2);
                CommMessage message = new CommMessage
                {
                    Data = frame,
                    DeviceId = deviceId,
                    Priority = isControlCommand ? MessagePriority.High : MessagePriority.Normal
                };
                // Sixty-four separate messages are queued with no reply waiters. At the send
                // loop's 20 ms pause per frame, the delays alone make a broadcast take at least
                // 1.28 s, and messages whose priority sorts earlier can be sent between these
                // frames.
                EnqueueMessage(message);
            }
        }

        /// <summary>
        /// 发送任务 - 等待数据可用然后发送
        /// </summary>
        private async Task SendTaskAsync()
        {
            // The token is read once. Connect creates a new token source before each start, so
            // every run of this loop has its own token.
            var token = _cancellationTokenSource?.Token ?? CancellationToken.None;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // 等待数据可用信号
                    await Task.Run(() => _dataAvailableEvent.Wait(token));
                    // Reset comes after Wait but before draining, so a message enqueued in between
                    // is still sent by the drain loop below.
                    _dataAvailableEvent.Reset();

                    // 持续发送直到队列为空
                    await _sendSemaphore.WaitAsync(token);
                    try
                    {
                        // Each wake-up drains the whole queue in PriorityQueue order before
                        // waiting again.
                        while (TryDequeueMessage(out var message))
                        {
                            // On cancellation, the rest of the queue is left for Disconnect to
                            // clear.
                            if (message == null || token.IsCancellationRequested)
                                break;

                            // While the port is closed, dequeued messages are discarded without
                            // being sent and without completing their ResponseTcs, so their
                            // waiters end by timeout.
                            if (_serialPort?.IsOpen != true)
                                continue;

                            try
                            {
                                // 按照要求，发送前等待20毫秒
                                await Task.Delay(20);

                                    // FormatMessage returns Data unchanged, so the bytes written
                                    // are exactly the caller's frame or the broadcast copy.
                                    var formattedData = FormatMessage(message);
                                // 发送数据
                                await _serialPort.BaseStream.WriteAsync(formattedData, 0, formattedData.Length, token);
                                await _serialPort.BaseStream.FlushAsync(token);
                            }
                            catch (Exception ex)
                            {
                                // 发送失败，通知等待者
                                OnError(new CommErrorEventArgs($"发送消息失败: {ex.Message}", ex));

                                    // Only waiting sends carry a ResponseTcs. Failing it makes
                                    // that caller throw IOException at once instead of waiting for
                                    // the timeout.
                                    message.ResponseTcs?.TrySetException(new System.IO.IOException($"发送失败: {ex.Message}", ex));
                            }
                        }
                    }
                    finally
                    {
                        _sendSemaphore.Release();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the event wait, the semaphore or a write ends this loop
                    // for good; a new Connect starts a fresh one.
                    break;
                }
                catch (Exception ex)
                {
                    OnError(new CommErrorEventArgs($"发送任务异常: {ex.Message}", ex));
                    // Other errors are reported, and the loop tries again after 100 ms.
                    await Task.Delay(100, token);
                }
            }
        }

        /// <summary>
        /// 格式化消息为字节数组
        /// </summary>
        private byte[] FormatMessage(CommMessage message)
        {
            // No framing, escaping or checksum is added here; the frame must already be complete.
            return message.Data;
        }

       

        /// <summary>
        /// 处理接收缓冲区中的数据（从数据接收事件调用，已在_receiveBufferLock中）
        /// 数据包固定40字节：52 53 + 设备ID + 包类型 + 设备类型 + 命令类型 + 32字节数据体 + 1字节 + 0A
        /// </summary>
        private void ProcessReceivedData()
        {
            if (_receiveBuffer == null || _receiveBuffer.Count == 0)
                return;

            // 处理跨包的 52 53 情况
            if (_previousByte == 0x52 && _receiveBuffer.Count > 0 && 
                _receiveBuffer[0] == 0x53)
            {
                // 找到了 52 53 头，需要补回 52
                var fixedBuffer = new List<byte>();
                fixedBuffer.Add(0x52);
                fixedBuffer.AddRange(_receiveBuffer);
                _receiveBuffer = fixedBuffer;
                // Clearing the saved byte stops the same 0x52 from being put back a second time.
                _previousByte = 0;
            }

            // 查找数据包头 52 53
            int index = 0;
            // Each pass finds the next 52 53 at or after index. It then either waits for more
            // data, skips a header whose tail byte is wrong, or consumes one frame and restarts
            // from 0.
            while (index < _receiveBuffer.Count)
            {
                // 查找 52 53 头
                if (index + 1 >= _receiveBuffer.Count)
                {
                    // 只剩最后一个字节，保存用于跨包匹配
                    if (_receiveBuffer.Count > 0)
                    {
                        // Reached after a rejected header near the end of the buffer. Everything
                        // but the last byte is dropped, and that byte is saved because it may
                        // begin the next header.
                        _previousByte = _receiveBuffer[_receiveBuffer.Count - 1];
                        _receiveBuffer.RemoveRange(0, _receiveBuffer.Count - 1);
                    }
                    return;
                }

                int headerIndex = -1;
                // The scan stops one byte short of the end because a header needs two bytes.
                for (int i = index; i < _receiveBuffer.Count - 1; i++)
                {
                    if (_receiveBuffer[i] == 0x52 && 
                        _receiveBuffer[i + 1] == 0x53)
                    {
                        headerIndex = i;
                        break;
                    }
                }

                if (headerIndex == -1)
                {
                    // 没找到头，保存最后一个字节用于跨包匹配
                    if (_receiveBuffer.Count > 0)
                    {
                        // With no header anywhere, all bytes except the last are discarded. For
                        // example, buffer 11 22 52 keeps only 52, which can pair with a 53 in the
                        // next read.
                        _previousByte = _receiveBuffer[_receiveBuffer.Count - 1];
                        _receiveBuffer.RemoveRange(0, _receiveBuffer.Count - 1);
                    }
                    else
                    {
                        _previousByte = 0;
                        _receiveBuffer.Clear();
                    }
                    return;
                }

                // 检查剩余数据是否足够读取完整数据包
                if (headerIndex + DYDataPacket.PACKAGE_LENGTH > _receiveBuffer.Count)
                {
                    // 数据不够完整，保留从头部开始的数据
                    if (headerIndex > 0)
                    {
                        _receiveBuffer.RemoveRange(0, headerIndex);
                    }
                    return;
                }

                // 检查包尾 0A
                bool validTail = headerIndex + DYDataPacket.PACKAGE_LENGTH - 1 < _receiveBuffer.Count && _receiveBuffer[headerIndex + DYDataPacket.PACKAGE_LENGTH - 1] == DYDataPacket.END_MARK;
                // A frame-length span with the wrong last byte is treated as a false header, and
                // the search resumes two bytes later. Those bytes are removed only when a later
                // branch trims the buffer.
                if (!validTail)
                {
                    // 不是有效包，跳过该头继续搜索
                    index = headerIndex + 2;
                    continue;
                }

                try
                {
                    // 提取完整数据包
                    byte[] packet = new byte[DYDataPacket.PACKAGE_LENGTH];
                    // The whole buffer is copied to an array for each frame taken, and only the
                    // frame-length span starting at headerIndex is kept.
                    Array.Copy(_receiveBuffer.ToArray(), headerIndex, packet, 0, DYDataPacket.PACKAGE_LENGTH);

                    if (packet[0] == DYDataPacket.HEADER[0] && packet[1] == DYDataPacket.HEADER[1] && packet[DYDataPacket.PACKAGE_LENGTH - 1] == DYDataPacket.END_MARK)
                    {
                        byte[] body = new byte[DYDataPacket.DATA_LENGTH];
                        // The body is the DATA_LENGTH bytes after the first HEADER_LENGTH bytes.
                        // Bytes 2 to 5 are cast straight into the enums, so values outside their
                        // definitions pass through as plain numbers.
                        Array.Copy(packet, DYDataPacket.HEADER_LENGTH, body, 0, DYDataPacket.DATA_LENGTH);

                        // 解析消息
                        var message = new CommMessage
                        {
                            DeviceId = packet[2],
                            PacketType = (PacketType)packet[3],
                            DeviceType = (DeviceType)packet[4],
                            CmdType = (DeviceCmdType)packet[5],
                            Data = body
                        };

                        // 处理响应（在锁内处理，确保响应消息不丢失）
                        HandleReceivedMessage(message);
                    }

                    // 移除已处理的数据
                    _receiveBuffer.RemoveRange(0, headerIndex + DYDataPacket.PACKAGE_LENGTH);

                    // 重置index，重新搜索
                    index = 0;
                }
                catch (Exception)
                {
                    // 解析失败，丢弃该头
                    if (headerIndex + 2 < _receiveBuffer.Count)
                    {
                        // If extracting or handling throws, the header and everything before it
                        // are dropped so the same bytes are not parsed again.
                        _receiveBuffer.RemoveRange(0, headerIndex + 2);
                    }
                    else
                    {
                        _receiveBuffer.Clear();
                    }
                    index = 0;
                }
            }
        }

        /// <summary>
        /// 处理接收到的设备数据包
        /// </summary>
        private void HandleReceivedMessage(CommMessage message)
        {
            try
            {
                // 检查是否有等待此设备响应的请求
                // Removed before it is completed: the waiter may go on inline and register the
                // next request for this device, which a later removal would drop.
                if (_pendingResponses.TryRemove(message.DeviceId, out var tcs))
                {
                    // Every frame reaches MessageReceived, whether or not it completed a waiter. A
                    // reply that arrives after its waiter timed out only raises the event.
                    tcs.TrySetResult(message);
                }

                // 触发事件通知所有订阅者
                OnMessageReceived(message);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by MessageReceived handlers are caught here and turned into
                // Error events, so they never reach the frame parser.
                OnError(new CommErrorEventArgs($"处理接收消息异常: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// 触发错误事件
        /// </summary>
        protected virtual void OnError(CommErrorEventArgs args)
        {
            // Handlers run on the raising thread: the serial event thread for receive errors, the
            // send loop for write errors, or the caller for connection and send checks.
            Error?.Invoke(this, args);
        }

        /// <summary>
        /// 触发状态变更事件
        /// </summary>
        protected virtual void OnStatusChanged(CommStatusChangedEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// 触发消息接收事件
        /// </summary>
        protected virtual void OnMessageReceived(CommMessage message)
        {
            MessageReceived?.Invoke(this, message);
        }

        /// <summary>
        /// Disconnect runs first, so the send loop has stopped, or has had its second to stop,
        /// before the semaphore and event it uses are disposed.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _sendSemaphore.Dispose();
            _dataAvailableEvent.Dispose();
        }
    }
}
