/*
 * UDP transport that binds a local port (8888 unless a UDPCommParams supplies one), runs a
 * background receive loop, and sorts each datagram into text or binary. Binary datagrams that
 * begin with DYDataPacket.SOF are decoded into TCPCommMessage objects and raised through
 * MessageReceived. Connect creates the socket, sets IsUdpRunning and Status, then starts the loop,
 * which keeps going while the flag is set; Disconnect clears the flag and closes the socket. The
 * interface send methods are not supported. Outbound traffic comes only from FindDevicesMultiNIC,
 * which broadcasts a control packet on one network interface and waits while devices reply to the
 * listener.
 */
namespace MELVILIX.DIComm
{
    using static MELVILIX.BLService.TCPWACommunication;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class UDPCommunication : DICommInter<TCPCommMessage>
    {

        /// <summary>
        /// Backing field for Status; it is written only through the property setter, so every
        /// change goes through the change check and the event.
        /// </summary>
        private CommStatus _status;

        // UDP通讯实现
        private UdpClient _udpListener = null;

        /// <summary>
        /// Reset to 8888 at the start of each Connect, so a port from an earlier call never carries
        /// over when the new parameters are not UDPCommParams.
        /// </summary>
        private int UdpPort = 8888;

        /// <summary>
        /// 获取通讯方式名称
        /// </summary>
        public string CommType => ConnectType.UDP.ToString();

        /// <summary>
        /// 错误事件
        /// </summary>
        public event EventHandler<CommErrorEventArgs> Error;

        /// <summary>
        /// 状态变更事件
        /// </summary>
        public event EventHandler<CommStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// 接收消息事件
        /// </summary>
        public event EventHandler<TCPCommMessage> MessageReceived;

        /// <summary>
        /// 发送消息事件
        /// </summary>
        public event EventHandler<TCPCommMessage> MessageSent;

        /// <summary>
        /// 当前状态
        /// </summary>
        public CommStatus Status
        {
            get => _status;

            private set
            {
                // Assigning the current value again raises nothing, so repeated Disconnected
                // assignments do not produce duplicate StatusChanged events.
                if (_status != value)
                {
                    _status = value;

                    OnStatusChanged(new CommStatusChangedEventArgs(_status, ""));
                }
            }
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => Status == CommStatus.Connected && IsUdpRunning;

        /// <summary>
        /// UDP监听是否正在运行
        /// </summary>
        private bool IsUdpRunning { get; set; } = false;

        /// <summary>
        /// UDP监听任务
        /// </summary>
        private async void UdpListenLoop()
        {
            try
            {
                _udpListener.Client.ReceiveTimeout = 1000;
                // The flag is checked again after each datagram or failed receive, so clearing it
                // in Disconnect ends the loop on its next pass.
                while (IsUdpRunning)
                {
                    try
                    {


                        // The method is async void and Connect does not await it, so Connect gets
                        // control back at this first await. Exceptions can never reach a caller,
                        // which is why the outer catch exists.
                        var res = await _udpListener.ReceiveAsync();
                        var bReceiveData = res.Buffer;
                        var sender = res.RemoteEndPoint;
                        string message = "";
                        if (IsLikelyTextData(bReceiveData))
                        {
                            message = Encoding.UTF8.GetString(bReceiveData);
                            ProcessReceivedMessage(message, sender);
                        }
                        else
                        {
                            message = BitConverter.ToString(bReceiveData);
                            // Binary datagrams, including every datagram whose first byte is SOF
                            // and that has at least 2 bytes, go to the frame parser.
                            ProcessReceivedMessage(bReceiveData, sender);
                        }
                    }
                    catch (SocketException ex)
                    {
                        // 超时错误需要忽略
                        await System.Threading.Tasks.Task.Delay(100);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // UDP客户端已被关闭
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other failures pause for 100 ms before the next receive, so an error
                        // that keeps repeating does not spin the loop.
                        await System.Threading.Tasks.Task.Delay(100);
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 处理接收到的UDP消息
        /// </summary>
        private void ProcessReceivedMessage(byte[] bReceiveData, IPEndPoint sender)  
        { 
            // Handler exceptions thrown inside OnMessageReceived are also caught here and passed
            // on through Error, so a faulty subscriber cannot stop the receive loop.
            try
            {

                // 数据有效性
                if (bReceiveData.Length == 0)
                {
                    // An empty datagram is dropped without raising any event.
                    return;
                }

                // Frame layout: byte 0 is SOF, bytes 1–2 are the device id in big-endian order,
                // byte 3 is the packet type, byte 4 is the command, byte 5 is the payload length,
                // and the payload follows. For example, bytes 1–2 of 0x01,0x02 give id 0x0102 =
                // 258.
                if (bReceiveData[0] == DYDataPacket.SOF)
                {
                    string ipa = sender.Address.ToString();
                    int port = sender.Port;
                    // A 0x44 frame shorter than 6 bytes throws IndexOutOfRangeException here, and
                    // the catch below drops the packet and reports it through Error.
                    ushort id = (ushort)((bReceiveData[1] << 8) | bReceiveData[2]);
                    byte type = bReceiveData[3];
                    byte cmd = bReceiveData[4];
                    byte datalen = bReceiveData[5];
                    var data = new byte[datalen];

                    // A frame is raised only when its length byte is nonzero and the whole payload
                    // is present. With datalen 3 the datagram needs at least 9 bytes. Shorter
                    // frames, and frames that declare no payload, are dropped without an event.
                    // Bytes after 6 + datalen are ignored.
                    if (datalen > 0 && bReceiveData.Length >= (6 + datalen))
                    {
                        Array.Copy(bReceiveData, 6, data, 0, datalen);

                        // IPAddress and Port record where the datagram came from, so a handler can
                        // tell devices apart even when they share a DeviceId.
                        TCPCommMessage message = new TCPCommMessage
                        {
                            DeviceId = id,
                            PacketType = (PacketType)type,
                            CmdType = cmd,
                            DataLen = datalen,
                            Data = data,
                            IPAddress = ipa,
                            Port = port,
                            IPDestination = "PC",
                        };

                        OnMessageReceived(message);


                    }

                }
            }
            catch (Exception ex)
            {
                OnError(new CommErrorEventArgs($"处理接收消息异常: {ex.Message}", ex));

            }

        }


        private void ProcessReceivedMessage(string message, IPEndPoint sender)
        {
            try
            {
                if (message == "Velnotro")
                {
                   
                }


            }
            catch (Exception ex)
            {


            }

        }





        /// <summary>
        /// 检测数据是否为文本数据
        /// </summary>
        private static bool IsLikelyTextData(byte[] data)
        {
            // A null or empty buffer counts as text, so it goes to the string overload and never
            // reaches the binary parser.
            if (data == null || data.Length == 0)
                return true;

            // A datagram made of a single SOF byte does not take this shortcut; it falls through
            // to the ratio test below.
            if (data[0] == DYDataPacket.SOF && data.Length >= 2)
            {
                return false;
            }

            int textLikeBytes = 0;
            int nonTextLikeBytes = 0;

            foreach (byte b in data)
            {
                // ASCII可打印字符范围 (32-126)，加上常见控制字符(9,10,13)
                if ((b >= 32 && b <= 126) || b == 9 || b == 10 || b == 13)
                {
                    textLikeBytes++;
                }
                else
                {
                    nonTextLikeBytes++;
                }
            }

            // 非文本字节超过20%则认为是二进制
            double ratio = (double)nonTextLikeBytes / (textLikeBytes + nonTextLikeBytes);
            // The denominator always equals data.Length, which is nonzero here. Example: 10 bytes
            // with 2 non-printable bytes give a ratio of 0.2, which is not below 0.2, so they
            // count as binary; 10 bytes with 1 non-printable byte give 0.1 and count as text.
            return ratio < 0.2; // 非文本字节少于20%则认为是文本


        }




        /// <summary>
        /// 触发错误事件
        /// </summary>
        protected virtual void OnError(CommErrorEventArgs args)
        {
            // With no subscribers this does nothing. Handlers run synchronously on the calling
            // thread, which for received data is the receive loop.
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
        protected virtual void OnMessageReceived(TCPCommMessage message)
        {
            MessageReceived?.Invoke(this, message);
        }

        /// <summary>
        /// 触发消息发送事件
        /// </summary>
        protected virtual void OnMessageSent(TCPCommMessage message)
        {
            MessageSent?.Invoke(this, message);
        }


        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
          
            // The method acts only while the listener is running, so a second call, or a call
            // after a failed Connect, does nothing.
            if (IsUdpRunning==true)
            {
                // 0) 先切换运行标识，通知UDP接收循环可以尽快退出
                IsUdpRunning = false;
                Status = CommStatus.Disconnected;
                // 1) 关闭UDP监听，会让正在等待的ReceiveAsync立即抛出SocketException并退出
                try
                {
                    if (_udpListener != null)
                    {
                        _udpListener.Close();
                        // Clearing the reference lets a later Connect create a new socket; Dispose
                        // uses this same path, so an instance can be connected again after it is
                        // disposed.
                        _udpListener = null;
                    }

                }
                catch (Exception ex)
                {
                }
              
            }
        }

        /// <summary>
        /// Does all its work synchronously and then returns a task that has already completed.
        /// </summary>
        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Disconnect();
        }

     

        /// <summary>
        /// Always throws NotSupportedException; sending through this class is done only by the
        /// discovery broadcast.
        /// </summary>
        public void SendMessage(byte[] data, bool isControlCommand = false)
        {
            throw new NotSupportedException();
        }

        public Task<TCPCommMessage> SendMessageAndWaitForResponseAsync(byte[] data, int timeoutMs = 1000, bool isControlCommand = false)
        {
            throw new NotSupportedException();
        }



        /// <summary>
        /// 查找设备
        /// </summary>
        /// <param name="message"></param>
        /// <param name="port"></param>
        /// <param name="nicInfo"></param>
        /// <param name="expectedfindnum"></param>
        public async void FindDevicesMultiNIC(TCPCommMessage message, int port, NetworkInterLocalInfo nicInfo, int expectedfindnum)
        {

            // Because the method is async void, a caller cannot wait for it to finish or see its
            // failures; all exceptions are swallowed below. Replies are not returned from here.
            // They arrive as MessageReceived events, so Connect must already be listening on the
            // port the devices answer to.
            try
            {

                var tasks = new List<Task>();

                // Builds one packet from the message's device id, packet type, command and data;
                // the same bytes are sent on each repeat.
                var senddata = DYDataPacketBuilder.CreateDeviceControlPacket(
                message.DeviceId, (byte)message.PacketType,
                message.CmdType, message.Data);

                // 在此网卡接口上发送广播
                if (nicInfo.BroadcastAddress != null)
                {
                    // 重复发送多次


                    for (int repeat = 0; repeat < 2; repeat++)
                    {
                        // SendBroadcastOnInterface contains no await, so it runs to completion
                        // inside this delegate, and the task ends only when the send has finished.
                        var task = Task.Run(() =>
                        {
                            try
                            {
                                SendBroadcastOnInterface(nicInfo, senddata, port);
                            }
                            catch (Exception ex)
                            {
                            }
                        });

                        tasks.Add(task);

                        // 每次发送间隔100ms
                        if (repeat < 2 - 1)
                        {
                            // There are two sends with a 100 ms gap, only between them, not after
                            // the last one. The rest, with its blocking waits, runs on the pool
                            // and not on the caller's (UI) thread.
                            await Task.Delay(100).ConfigureAwait(false);
                        }
                    }

                    // 等待所有任务完成
                    Task.WaitAll(tasks.ToArray());

                    // 根据期望查找的设备数量动态调整等待时间
                    // 设备数量越多，等待时间越长
                    // 在多设备场景下可能需要更长的响应时间
                    if (expectedfindnum > 80)
                    {
                        // Time allowed for replies after sending, based on expectedfindnum: above
                        // 80 gives 5 s, 51–80 gives 4 s, 31–50 gives 3 s, 11–30 gives 2 s, and 10
                        // or fewer gives 1 s. For example, 50 fails the > 50 test and passes the >
                        // 30 test, so it waits 3000 ms.
                        Task.Delay(5000).Wait();  // 等待设备响应
                    }
                    else if (expectedfindnum > 50)
                    {
                        Task.Delay(4000).Wait();  // 等待设备响应
                    }
                    else if (expectedfindnum > 30)
                    {
                        Task.Delay(3000).Wait();  // 等待设备响应
                    }
                    else if (expectedfindnum > 10)
                    {
                        Task.Delay(2000).Wait();  // 等待设备响应
                    }
                    else
                    {
                        Task.Delay(1000).Wait();  // 等待设备响应
                    }

                    tasks = null;

                }

            }
            catch (Exception ex)
            {
            }
        }



        /// <summary>
        /// 在指定网卡接口上发送单个广播
        /// </summary>
        private async void SendBroadcastOnInterface(NetworkInterLocalInfo nicInfo, byte[] data, int port)
        {
            // Binding to the interface's local IP with port 0 gives a temporary port and makes the
            // broadcast leave through that interface. The client is disposed after a single send.
            try
            {
                // 绑定到网卡的本地IP，向广播地址发送
                using (var sender = new UdpClient(new IPEndPoint(nicInfo.LocalIP, 0)))
                {
                    sender.EnableBroadcast = true;
                    var broadcastEndPoint = new IPEndPoint(nicInfo.BroadcastAddress, port);
                    sender.Send(data, data.Length, broadcastEndPoint);
                }
            }
            catch (Exception ex)
            {
                // Send failures are reported through Error instead of being thrown, so the task
                // that wraps this call in FindDevicesMultiNIC completes normally.
                OnError(new CommErrorEventArgs($"广播发送失败: {ex.Message}", ex));
            }
        }



        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="parameters">连接参数，UDP模式下为监听端口</param>
        public bool Connect(CommParams parameters)
        {
            UdpPort = 8888;

            if (parameters is UDPCommParams)
            {
                // Any other CommParams type keeps the default port 8888.
                UdpPort = ((UDPCommParams)parameters).Port;

            }

            //建立UDP连接
            if (IsUdpRunning == true)
            {
                // When the listener is already running, the port from these parameters is ignored
                // and the existing socket is kept.
                return true;
            }
            if (IsUdpRunning == false)
            {
                // 创建UDP监听器（用于接收设备响应）
                try
                {
                    // Binds the port on all local addresses. If the port is already in use, this
                    // throws and the catch below returns false.
                    _udpListener = new UdpClient(UdpPort);  // 监听指定端口
                    _udpListener.EnableBroadcast = true;
                    // The flag must be set before the loop starts, because the loop exits
                    // immediately while IsUdpRunning is false.
                    IsUdpRunning = true;
                    Status = CommStatus.Connected;
                    UdpListenLoop();

                }
                catch (Exception ex)
                {

                    // Releases a socket that was created before a later step failed, so a retry
                    // can bind the same port again.
                    if (_udpListener != null)
                    {
                        _udpListener.Close();
                        _udpListener = null;
                    }

                    IsUdpRunning = false;

                }

            }

            // Returns true only when the listener was started or was already running.
            return IsUdpRunning;
        }

        public bool ConnectAsync(CommParams parameters, CancellationToken cancellationToken)
        {
            return true;
        }

        /// <summary>
        /// An explicit interface implementation: calls made through DICommInter reach this method,
        /// which runs the synchronous Connect and wraps its result in a completed task. Calls made
        /// on a UDPCommunication variable bind to the public overload above instead.
        /// </summary>
        Task<bool> DICommInter<TCPCommMessage>.ConnectAsync(CommParams parameters, CancellationToken cancellationToken)
        {
            return Task.FromResult(Connect(parameters));
        }

        /// <summary>
        /// 解析UDP查询LEVEL的数据
        /// </summary>
        public class UDPParsedData
        {
            public byte FC { get; set; }
            public byte AC { get; set; }

            /// <summary>
            /// Holds the decoded level value, not the raw 16-bit field; see ParseUDPLevelData.
            /// </summary>
            public int NcurValue { get; set; }

        }


        /// <summary>
        /// 解析UDP查询LEVEL的数据
        /// </summary>
        public UDPParsedData ParseUDPLevelData(byte[] devicedata, int groupindex)
        {
            // 每组数据的固定长度
            const int groupLength = 5;

            // 检查数据长度是否满足要求
            if (devicedata == null || devicedata.Length < (groupindex + 1) * groupLength)
            {
                // The data is read as groups of 5 bytes: FC, AC, a length byte, and a 16-bit
                // big-endian value. Group index 2 needs at least 15 bytes.
                throw new ArgumentException("Invalid data or groupindex out of bounds.");
            }

            // 计算指定组的起始索引
            int groupStartIndex = groupindex * groupLength;

            // 提取FC和AC（可选，根据需求添加校验逻辑）
            byte fc = devicedata[groupStartIndex];
            byte ac = devicedata[groupStartIndex + 1];

            // 验证长度值是否正确（可选）
            if (devicedata[groupStartIndex + 2] != 0x02)
            {
                // A group whose length byte is not 2 is rejected with an exception instead of
                // being decoded.
                throw new ArgumentException("Unexpected length value, expected 2.");
            }

            // 解析n_cur_value（16位无符号）
            ushort nCurValueRaw = (ushort)(devicedata[groupStartIndex + 3] << 8 | devicedata[groupStartIndex + 4]);
            // Integer division truncates before the offset is subtracted: raw 1234 gives 123 − 100
            // = 23, raw 500 gives −50, and raw 995 gives 99 − 100 = −1.
            int nCurValue = nCurValueRaw / 10 - 100;


            // 封装结果并返回
            return new UDPParsedData
            {
                FC = fc,
                AC = ac,
                NcurValue = nCurValue
            };
        }





    }
}
