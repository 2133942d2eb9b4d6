/*
 * Keeps a pool of long-lived TCP device connections keyed by device id and forwards their status,
 * error and message events as the manager's own. AddDeviceAsync connects a device and registers it
 * only on success; a background heartbeat loop then sends keepalive packets while the id stays
 * registered. A drop reported by the device's status or error events starts one background
 * reconnection task, which retries a set number of times and unregisters the device if all tries
 * fail. Removal, id changes and Dispose cancel a device's heartbeat token and take its entry out
 * of the dictionary, which is what stops both loops.
 */
using static MELVILIX.BLService.TCPWACommunication;
using System.Collections.Concurrent;

namespace MELVILIX.DIComm
{ 
    public class TCPLongManager
    {
        /// <summary>
        /// Per-device state shared between the caller's threads, the device's event handlers, the
        /// heartbeat loop and the reconnection task.
        /// </summary>
        private class DeviceConnectionInfo
        {
            public TCPLongCommunication Device { get; set; }
            public bool IsConnected { get; set; }
            public DateTime LastHeartbeatTime { get; set; }
            public TCPLongCommParams Params { get; set; }
            public CancellationTokenSource HeartbeatCts { get; set; }
            
            // 线程安全的属性访问方法
            public void SetConnectedStatus(bool connected)
            {
                lock (_lockObject)
                {
                    IsConnected = connected;
                }
            }
            
            public bool GetConnectedStatus()
            {
                lock (_lockObject)
                {
                    return IsConnected;
                }
            }
            
            /// <summary>
            /// Each entry has its own lock object, so one device's status calls never wait on
            /// another's.
            /// </summary>
            private readonly object _lockObject = new object();



			/// <summary>
			/// Set while a reconnection task runs; TriggerReconnection and HandleReconnectionAsync
			/// both read it to keep to one such task per device.
			/// </summary>
			public bool IsReconnecting { get; set; }
		}

		/// <summary>
		/// Presence in this dictionary is what keeps a device's heartbeat loop and reconnection
		/// loop running; both check the key on every pass.
		/// </summary>
		private readonly ConcurrentDictionary<uint, DeviceConnectionInfo> _devices = new ConcurrentDictionary<uint, DeviceConnectionInfo>();
        /// <summary>
        /// Upper bound on registered devices, checked only when AddDeviceAsync is called for an id
        /// not already present.
        /// </summary>
        private readonly int _maxConnections;
        /// <summary>
        /// Volatile so a second Dispose call on another thread sees the flag and returns at once.
        /// </summary>
        private volatile bool _disposed;
        
        /// <summary>
        /// These events are raised synchronously on whatever thread the underlying device,
        /// heartbeat loop or caller is running on.
        /// </summary>
        public event EventHandler<CommErrorEventArgs> Error;
        public event EventHandler<CommStatusChangedEventArgs> StatusChanged;
        public event EventHandler<TCPCommMessage> MessageReceived;
        public event EventHandler<TCPCommMessage> MessageSent;

        /// <summary>
        /// With the default of 10, an eleventh distinct id is refused with an Error event while ten
        /// are registered.
        /// </summary>
        public TCPLongManager(int maxConcurrentConnections = 10)
        {
            _maxConnections = maxConcurrentConnections;
        }

        /// <summary>
        /// 添加设备连接
        /// </summary>
        public async Task<bool> AddDeviceAsync(uint deviceId, string szIP, int nPort, 
            int heartbeatInterval = 10,  int maxReconnectAttempts = 10)
        {
            // The limit is checked against the current count before any old entry with the same id
            // is removed; re-adding an existing id replaces it and is not refused.
            if (_devices.Count >= _maxConnections && !_devices.ContainsKey(deviceId))
            {
                // The refusal is reported only through the Error event; the caller just sees
                // false.
                string logMsg = $"已达到最大长连接数限制: {_maxConnections}";
                OnError(new CommErrorEventArgs(logMsg));
                return false;
            }

            // An existing entry for this id is fully removed first, so its heartbeat is cancelled
            // and its connection closed before the new one opens.
            if (_devices.ContainsKey(deviceId))
            {
                await RemoveDeviceAsync(deviceId);
            }

            
            // Handlers are attached before ConnectAsync, so events raised while connecting already
            // reach the manager and are tagged with this id.
            var device = new TCPLongCommunication();
            // heartbeatInterval and the fixed ReconnectInterval are in seconds; the heartbeat loop
            // and reconnection loop multiply them by 1000.
            var parameters = new TCPLongCommParams(szIP, nPort)
            {
                HeartbeatInterval = heartbeatInterval,
                MaxReconnectAttempts = maxReconnectAttempts,
                ReconnectInterval = 5
            };

            // This token source is only a placeholder for the failure path below; StartHeartbeat
            // cancels and replaces it once the device is registered.
            var deviceInfo = new DeviceConnectionInfo
            {
                Device = device,
                Params = parameters,
                HeartbeatCts = new CancellationTokenSource(),
                IsReconnecting = false,
                LastHeartbeatTime = DateTime.Now
            };
            
            // 初始化连接状态
            deviceInfo.SetConnectedStatus(false);

            // 订阅设备事件
            device.StatusChanged += (sender, e) => {
                HandleStatusChanged(deviceId, deviceInfo, e);
            };
            
            device.Error += (sender, e) => {
                HandleConnectionError(deviceId, deviceInfo, e);
                OnError(e);
            };
            
            device.MessageReceived += (sender, e) => {
                // Messages carry a 16-bit id, so only the low 16 bits of the key are kept; a key
                // of 70000 is reported as 4464.
                e.DeviceId = (ushort)deviceId;
                OnMessageReceived(e);
            };
            
            device.MessageSent += (sender, e) => {
                e.DeviceId = (ushort)deviceId;
                OnMessageSent(e);
            };

            // 建立连接
            bool connected = await device.ConnectAsync(parameters);
            // The device is registered only after a successful connect. A failed attempt, or one
            // that lost to a concurrent add of the same id, leaves the dictionary unchanged and
            // its connection is released below.
            if (connected && _devices.TryAdd(deviceId, deviceInfo))
            {
                // Sets the flag to true so the heartbeat loop sends keepalives from its first pass
                // instead of waiting for a reconnect.
                deviceInfo.SetConnectedStatus(connected);
                
                StartHeartbeat(deviceId, deviceInfo);
                return true;
            }

            // 连接失败，清理资源
            device.Dispose();
            // The placeholder token source is disposed with the device, since no heartbeat loop
            // was started for it.
            deviceInfo.HeartbeatCts?.Dispose();
            return false;
        }
        
        /// <summary>
        /// Acts only on a change of the stored flag: true to false starts a reconnection, false to
        /// true ends the reconnecting state; the event is forwarded either way. Example: stored
        /// true, device now reports false, so the flag becomes false and TriggerReconnection is
        /// called.
        /// </summary>
        private void HandleStatusChanged(uint deviceId, DeviceConnectionInfo deviceInfo, CommStatusChangedEventArgs e)
        {
            #region 读取当前连接状态
            // 直接从设备对象获取最新的连接状态，而不是使用自定义事件参数中的状态
            bool newStatus = deviceInfo.Device.IsConnected;
            bool oldStatus = deviceInfo.GetConnectedStatus();
            #endregion

            if (newStatus != oldStatus)
            {
                #region 读取当前修改状态
                deviceInfo.SetConnectedStatus(newStatus);
                #endregion
                if (!newStatus && oldStatus)
                {
                    // 连接断开，启动重连
                    TriggerReconnection(deviceId, deviceInfo);
                }
                else if (newStatus && !oldStatus)
                {
                    // 连接恢复，重置重连状态
                    deviceInfo.LastHeartbeatTime = DateTime.Now;
                    deviceInfo.IsReconnecting = false; // 重置重连状态
                }
            }
            
            // Forwarded unchanged even when the status did not move, so listeners can see repeated
            // events.
            OnStatusChanged(e);
        }

        /// <summary>
        /// Only the two disconnect messages matched by text count here; other errors just pass on
        /// through OnError in the subscribing handler.
        /// </summary>
        private void HandleConnectionError(uint deviceId, DeviceConnectionInfo deviceInfo, CommErrorEventArgs e)
        {
            // 检查是否为连接未建立或连接已断开的错误
            if (e.ErrorMessage.Contains("连接未建立") || e.ErrorMessage.Contains("连接已断开"))
            {
                bool oldStatus = deviceInfo.GetConnectedStatus();
                deviceInfo.SetConnectedStatus(false);
                
                // Reconnection starts only on the first such error while marked connected; later
                // errors find the flag already false and do nothing more.
                if (oldStatus)
                {
                    // 触发重连机制
                    TriggerReconnection(deviceId, deviceInfo);
                }
            }
        }
        
        /// <summary>
        /// The check here is repeated inside HandleReconnectionAsync, which sets the flag once it
        /// is running.
        /// </summary>
        private void TriggerReconnection(uint deviceId, DeviceConnectionInfo deviceInfo)
        {
            // 避免重复触发重连
            if (!deviceInfo.IsReconnecting)
            {
                // Fire-and-forget on the thread pool, so the device's event thread is not held for
                // the whole retry sequence.
                _ = Task.Run(() => HandleReconnectionAsync(deviceId, deviceInfo));
            }
        }

        /// <summary>
        /// Each call replaces the device's token source, so at most the loop started by the latest
        /// call keeps running.
        /// </summary>
        private void StartHeartbeat(uint deviceId, DeviceConnectionInfo deviceInfo)
        {
            // 取消之前的心跳任务
            try
            {
                // Cancel and Dispose are wrapped because the token source may already have been
                // disposed by removal or an id change, and Cancel then throws.
                deviceInfo.HeartbeatCts?.Cancel();
                deviceInfo.HeartbeatCts?.Dispose();
            }
            catch (Exception)
            {
            }

            deviceInfo.HeartbeatCts = new CancellationTokenSource();
            // The token is taken here, so a later restart cancels this loop and not only its own.
            var cancellationToken = deviceInfo.HeartbeatCts.Token;
            
            _ = Task.Run(async () => 
            {
                try
                {
                    // 启动后延迟3秒再开始心跳，避免与连接和首次状态检查冲突
                    await Task.Delay(3000, cancellationToken);
                    
                    // The loop ends when the id leaves the dictionary, which covers removal, an id
                    // change and a failed reconnection, or when this loop's token is cancelled.
                    while (_devices.ContainsKey(deviceId) && !cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // While disconnected the loop polls every 5 seconds instead of
                            // sending, leaving the reconnection task to restore the link.
                            if (!deviceInfo.GetConnectedStatus())
                            {
                                // 如果连接已断开，等待重连
                                await Task.Delay(5000, cancellationToken);
                                continue;
                            }
                            
                            // 发送心跳包
                            var heartbeat = await SendHeartbeatAsync(deviceId, deviceInfo.Device);
                            if (heartbeat)
                            {
                                deviceInfo.LastHeartbeatTime = DateTime.Now;
                            }
                            
                            // 等待下一次心跳
                            await Task.Delay(deviceInfo.Params.HeartbeatInterval * 1000, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception)
                        {
                            // 等待一段时间后继续心跳，避免频繁重试
                            await Task.Delay(5000, cancellationToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Builds a one-byte keepalive control packet addressed to the device's 16-bit id and sends
        /// it over the existing connection.
        /// </summary>
        private async Task<bool> SendHeartbeatAsync(uint deviceId, TCPLongCommunication device)
        {
            try
            {
                // 构造心跳数据包
                var cmdData = new byte[] { (byte)KeepaliveStatus.KeepAlive };
                var packetBytes = DYDataPacketBuilder.CreateDeviceControlPacket(
                    (ushort)deviceId, 
                    (byte)PacketType.TCPCONTROL, 
                    (byte)TcpControlCmdType.KeepAlive, 
                    cmdData);

                var message = new TCPCommMessage
                {
                    PacketType = PacketType.TCPCONTROL,
                    CmdType = (byte)TcpControlCmdType.KeepAlive,
                    DeviceId = (ushort)deviceId,
                    Data = packetBytes,
                    IPAddress = "PC",
                    IPDestination = "localhost",
                    DataLen = (byte)packetBytes.Length
                };

                return await device.SendMessageAsync(message);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Retries up to MaxReconnectAttempts times. Each try disconnects, waits 1 second and
        /// connects, with ReconnectInterval seconds between tries. With the defaults (10 tries, 5
        /// s) a full failure takes at least 10 × 1 + 9 × 5 = 55 seconds plus connect time. If every
        /// try fails, the device is unregistered and disposed.
        /// </summary>
        private async Task HandleReconnectionAsync(uint deviceId, DeviceConnectionInfo deviceInfo)
        {
            if (deviceInfo.IsReconnecting)
            {
                return;
            }
            
            deviceInfo.IsReconnecting = true;
            
            try
            {
                var maxAttempts = deviceInfo.Params.MaxReconnectAttempts;
                var reconnectInterval = deviceInfo.Params.ReconnectInterval;

                // The loop stops early if the device is removed meanwhile. With zero attempts it
                // never runs and the device is removed at once.
                for (int attempt = 0; attempt < maxAttempts && _devices.ContainsKey(deviceId); attempt++)
                {
                    try
                    {
                        // Disconnect errors are ignored so a half-closed socket does not prevent
                        // the connect attempt.
                        try
                        {
                            // 先断开现有连接
                            await deviceInfo.Device.DisconnectAsync();
                            
                            // 等待一小段时间确保资源释放
                            await Task.Delay(1000);
                        }
                        catch (Exception)
                        {
                        }
                        
                        // 尝试重新连接
                        var connected = await deviceInfo.Device.ConnectAsync(deviceInfo.Params);
                        
                        if (connected)
                        {
                            deviceInfo.SetConnectedStatus(true);
                            deviceInfo.IsReconnecting = false;
                            deviceInfo.LastHeartbeatTime = DateTime.Now;
                            
                            // 重连成功，重新启动心跳
                            StartHeartbeat(deviceId, deviceInfo);
                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    // 等待重连间隔
                    if (attempt < maxAttempts - 1)
                    {
                        await Task.Delay(reconnectInterval * 1000);
                    }
                }
                
                // 重连失败，移除设备
                if (_devices.TryRemove(deviceId, out var removedInfo))
                {
                    // 清理资源
                    removedInfo.HeartbeatCts?.Cancel();
                    removedInfo.HeartbeatCts?.Dispose();
                    removedInfo.Device?.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared on every exit path, so a later drop can start a new reconnection.
                deviceInfo.IsReconnecting = false;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the async add finishes; GetAwaiter().GetResult rethrows
        /// any exception unwrapped.
        /// </summary>
        public bool AddDevice(uint deviceId, string szIP, int nPort,
            int heartbeatInterval = 10, int maxReconnectAttempts = 10)
        {
            return AddDeviceAsync(deviceId, szIP, nPort, heartbeatInterval, maxReconnectAttempts).GetAwaiter().GetResult();
        }
        /// <summary>
        /// 移除设备
        /// </summary>
        public async Task<bool> RemoveDeviceAsync(uint deviceId)
        {
            // The entry leaves the dictionary before disconnecting, so the heartbeat and
            // reconnection loops stop on their next key check.
            if (_devices.TryRemove(deviceId, out var deviceInfo))
            {
                try
                {
                    deviceInfo.HeartbeatCts?.Cancel();
                    deviceInfo.HeartbeatCts?.Dispose();

                    await deviceInfo.Device.DisconnectAsync();
                    deviceInfo.Device.Dispose();

                    return true;
                }
                catch (Exception ex)
                {
                    // The entry is already gone at this point, so a failed disconnect still leaves
                    // the device unregistered while returning false.
                    OnError(new CommErrorEventArgs($"移除设备 {deviceId} 失败: {ex.Message}"));
                    return false;
                }
            }

            return false;
        }

        public bool RemoveDevice(uint deviceId)
        {
            // Synchronous wrapper that blocks the caller until disconnection completes.
            return RemoveDeviceAsync(deviceId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 移除所有设备
        /// </summary>
        public int RemoveAllDevices()
        {
            // The key snapshot lets entries be removed while iterating; ids added meanwhile are
            // not removed.
            var deviceIds = _devices.Keys.ToList();
            int removedCount = 0;
            
            foreach (var deviceId in deviceIds)
            {
                // Devices are removed one after another, each blocking until its disconnect
                // finishes, and only true results are counted.
                if (RemoveDevice(deviceId))
                {
                    removedCount++;
                }
            }
            
            return removedCount;
        }

        /// <summary>
        /// Moves the device whose parameters hold this IP address to a new id without reconnecting
        /// it. It returns true if the id already matches, and false if the IP is unknown, the new
        /// id is taken, or the move fails.
        /// </summary>
        public bool UpdateDeviceID(string ipAddress, uint newDeviceId)
        {
            try
            {
                // 根据IP地址查找目标设备
                var targetDevice = _devices.FirstOrDefault(kvp => 
                    kvp.Value.Params?.szIP == ipAddress);
                
                // FirstOrDefault on the dictionary returns a default pair with a null value when no
                // device has this IP.
                if (targetDevice.Value == null)
                {
                    return false;
                }
                
                var oldDeviceId = targetDevice.Key;
                var deviceInfo = targetDevice.Value;
                
                if (oldDeviceId == newDeviceId)
                {
                    return true;
                }
                
                // 检查新deviceId是否已存在
                if (_devices.ContainsKey(newDeviceId))
                {
                    return false;
                }
                
                // 取消旧的心跳任务
                deviceInfo.HeartbeatCts?.Cancel();
                deviceInfo.HeartbeatCts?.Dispose();
                deviceInfo.HeartbeatCts = new CancellationTokenSource();
                
                // 重新绑定当前TCP连接的事件处理器，使用新的deviceId
                var device = deviceInfo.Device;
                
                // 先清除所有事件处理器
                device.ClearEventHandlers();
                
                // 重新绑定事件处理器，使用新的deviceId
                device.StatusChanged += (sender, e) => {
                    // The handlers get the full id, the dictionary key that reconnection looks up.
                    HandleStatusChanged(newDeviceId, deviceInfo, e);
                };
                
                device.Error += (sender, e) => {
                    HandleConnectionError(newDeviceId, deviceInfo, e);
                    OnError(e);
                };
                
                device.MessageReceived += (sender, e) => {
                    e.DeviceId = (ushort)newDeviceId;
                    OnMessageReceived(e);
                };
                
                device.MessageSent += (sender, e) => {
                    e.DeviceId = (ushort)newDeviceId;
                    OnMessageSent(e);
                };
                
                // 先移除旧记录，再添加新记录（避免ID冲突）
                if (_devices.TryRemove(oldDeviceId, out var removedDevice))
                {
                    // Fails only if another thread registered newDeviceId after the earlier check.
                    if (_devices.TryAdd(newDeviceId, removedDevice))
                    {
                        // 重新启动心跳检测
                        StartHeartbeat(newDeviceId, removedDevice);
                        return true;
                    }
                    else
                    {
                        // 如果添加失败，恢复原记录
                        _devices.TryAdd(oldDeviceId, removedDevice);
                        // 重新启动原有的心跳检测
                        if (removedDevice != null)
                        {
                            StartHeartbeat(oldDeviceId, removedDevice);
                        }
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 向特定设备发送消息
        /// </summary>
        public async Task<bool> SendToDeviceAsync(uint deviceId, TCPCommMessage message)
        {
            // Unknown ids and disconnected devices are both reported through the Error event and
            // return false without sending.
            if (!_devices.TryGetValue(deviceId, out var deviceInfo))
            {
                OnError(new CommErrorEventArgs($"设备 {deviceId} 不存在"));
                return false;
            }
            
            if (!deviceInfo.GetConnectedStatus())
            {
                OnError(new CommErrorEventArgs($"设备 {deviceId} 未连接"));
                return false;
            }

            // Overwrites any id already in the message with the low 16 bits of the target id.
            message.DeviceId = (ushort)deviceId;
            return await deviceInfo.Device.SendMessageAsync(message);
        }

        /// <summary>
        /// 向特定设备发送数据
        /// </summary>
        public async Task<bool> SendToDeviceAsync(uint deviceId, byte[] data)
        {
            var message = new TCPCommMessage
            {
                DeviceId = (ushort)deviceId,
                Data = data,
                Priority = MessagePriority.High,
                NeedResponse = false
            };

            return await SendToDeviceAsync(deviceId, message);
        }

        /// <summary>
        /// 发送设备命令
        /// </summary>
        public async Task SendDeviceCommand(ushort deviceId, PacketType packetType, byte cmdType, 
            byte[] cmdData, string ipDestination)
        {
            try
            {
                // 构造数据包
                var data = DYDataPacketBuilder.CreateDeviceControlPacket(deviceId, (byte)packetType, cmdType, cmdData);
                
                // 构造消息并发送
                var message = new TCPCommMessage
                {
                    PacketType = packetType,
                    CmdType = cmdType,
                    DeviceId = deviceId,
                    Data = data,
                    IPAddress = "PC",
                    IPDestination = ipDestination,
                    DataLen = (byte)data.Length
                };

                // The 16-bit id widens to the uint key, so it reaches only devices registered
                // under ids below 65536.
                await SendToDeviceAsync(deviceId, message);
            }
            catch (Exception ex)
            {
                // 记录发送错误
                System.Diagnostics.Debug.WriteLine($"发送设备命令失败: {ex.Message}");
                OnError(new CommErrorEventArgs($"发送设备命令失败: {ex.Message}", ex));
            }
        }

        /// <summary>
        /// 批量发送设备命令
        /// </summary>
        public async Task SendDeviceBatchCommands(List<DeviceCommandInfo> deviceCommands)
        {
            try
            {
                // 批量发送所有设备命令
                foreach (var command in deviceCommands)
                {
                    var message = CreateCommMessage(command);
                    // One message per call, so several commands for one device (EQ bands) all
                    // go out, in the order given.
                    var messages = new Dictionary<uint, TCPCommMessage> { { command.DeviceId, message } };
                    await SendMultipleAsync(messages);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 发送固件升级命令
        /// </summary>
        public async Task SendFirmwareUpgradeCommands(List<DeviceCommandInfo> firmwareCommands)
        {
            try
            {
                // 逐个发送固件升级命令，确保升级过程的可靠性
                for (int i = 0; i < firmwareCommands.Count; i++)
                {
                    var command = firmwareCommands[i];
                    var message = CreateCommMessage(command);
                    var messages = new Dictionary<uint, TCPCommMessage>
                    {
                        { command.DeviceId, message }
                    };
                    
                    var results = await SendMultipleAsync(messages);
                    // A piece that did not go out ends the run and is reported: the rest of its
                    // block would be incomplete anyway.
                    if (results.ContainsValue(false))
                    {
                        OnError(new CommErrorEventArgs($"固件数据发送失败: 设备 {command.DeviceId}"));
                        return;
                    }
                    
                    // 固件升级间设置较长间隔，确保数据传输稳定
                    await Task.Delay(50);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared packet and message construction for the batch and firmware paths, with the sender
        /// fixed to "PC".
        /// </summary>
        private TCPCommMessage CreateCommMessage(DeviceCommandInfo command)
        {
            var data = DYDataPacketBuilder.CreateDeviceControlPacket(command.DeviceId, (byte)command.PacketType, command.CmdType, command.CmdData);
            return new TCPCommMessage
            {
                PacketType = command.PacketType,
                CmdType = command.CmdType,
                DeviceId = command.DeviceId,
                Data = data,
                IPAddress = "PC",
                IPDestination = command.IPDestination,
                DataLen = (byte)data.Length
            };
        }

        /// <summary>
        /// 多设备批量发送
        /// </summary>
        public async Task<Dictionary<uint, bool>> SendMultipleAsync(Dictionary<uint, TCPCommMessage> deviceMessages)
        {
            var results = new ConcurrentDictionary<uint, bool>();
            
            // 并行发送到各个设备
            var tasks = deviceMessages.Select(async kvp =>
            {
                try
                {
                    // Reads the flag directly instead of through GetConnectedStatus.
                    if (!_devices.TryGetValue(kvp.Key, out var deviceInfo) || !deviceInfo.IsConnected)
                    {
                        results.TryAdd(kvp.Key, false);
                        return;
                    }

                    kvp.Value.DeviceId = (ushort)kvp.Key;
                    var result = await deviceInfo.Device.SendMessageAsync(kvp.Value);
                    // Keys in the input dictionary are unique, so each task adds its own entry and
                    // TryAdd cannot collide.
                    results.TryAdd(kvp.Key, result);
                }
                catch (Exception)
                {
                    results.TryAdd(kvp.Key, false);
                }
            });

            await Task.WhenAll(tasks);
            // A plain dictionary copy is returned, so the caller's view does not change
            // afterwards.
            return new Dictionary<uint, bool>(results);
        }

        /// <summary>
        /// 获取所有设备连接状态
        /// </summary>
        public Dictionary<uint, bool> GetDeviceStatus()
        {
            return _devices.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.IsConnected
            );
        }
        
        /// <summary>
        /// 获取已连接设备数量
        /// </summary>
        public int GetConnectedDeviceCount()
        {
            return _devices.Count(kvp => kvp.Value.IsConnected);
        }
        
        /// <summary>
        /// 获取总设备数量
        /// </summary>
        public int GetTotalDeviceCount()
        {
            return _devices.Count;
        }
        
        /// <summary>
        /// 手动触发设备重连
        /// </summary>
        public async Task<bool> ReconnectDeviceAsync(uint deviceId)
        {
            if (!_devices.TryGetValue(deviceId, out var deviceInfo))
            {
                OnError(new CommErrorEventArgs($"设备 {deviceId} 不存在"));
                return false;
            }
            
            try
            {
                // 先断开现有连接
                await deviceInfo.Device.DisconnectAsync();
                
                // 等待一小段时间确保资源释放
                await Task.Delay(1000);
                
                // 尝试重新连接
                var connected = await deviceInfo.Device.ConnectAsync(deviceInfo.Params);
                
                if (connected)
                {
                    // Written directly, without the status lock that the other paths use.
                    deviceInfo.IsConnected = true; // 重连成功，设置为true
                    
                    // 重连成功，重新启动心跳
                    StartHeartbeat(deviceId, deviceInfo);
                }
                else
                {
                    deviceInfo.IsConnected = false; // 重连失败，保持为false
                }
                
                return connected;
            }
            catch (Exception ex)
            {
                OnError(new CommErrorEventArgs($"设备 {deviceId} 重连异常: {ex.Message}"));
                return false;
            }
        }
        
        /// <summary>
        /// 批量重连所有断开的设备
        /// </summary>
        public async Task<Dictionary<uint, bool>> ReconnectAllDevicesAsync()
        {
            var results = new ConcurrentDictionary<uint, bool>();
            var tasks = _devices.Select(async kvp =>
            {
                var result = await ReconnectDeviceAsync(kvp.Key);
                results.TryAdd(kvp.Key, result);
            });
            
            await Task.WhenAll(tasks);
            return new Dictionary<uint, bool>(results);
        }

        /// <summary>
        /// Cancels every heartbeat loop, gives each loop 100 ms to notice, then disconnects and
        /// disposes every device; errors from any device are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            
            // 直接在这里清理资源，避免双重释放
            var tasks = _devices.Select(async kvp =>
            {
                try
                {
                    kvp.Value.HeartbeatCts?.Cancel();
                    await Task.Delay(100); // 等待心跳任务结束
                    
                    // 清理CancellationTokenSource
                    kvp.Value.HeartbeatCts?.Dispose();

                    await kvp.Value.Device.DisconnectAsync();
                    kvp.Value.Device.Dispose();
                }
                catch (Exception)
                {
                }
            });

            // This blocks until every device has been disconnected, and only then clears the
            // dictionary. The work runs on the pool, so a blocked UI thread's context is not needed.
            Task.Run(() => Task.WhenAll(tasks)).GetAwaiter().GetResult();
            _devices.Clear();
        }

        /// <summary>
        /// The On methods are virtual so a subclass can intercept events before listeners are
        /// called.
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
    }

    /// <summary>
    /// TCP短连接通讯参数
    /// </summary>
    public class TCPShortCommParams : CommParams
    {
        public override string CommType => "TCPShort";
        
        public string szIP { get; set; }
        /// <summary>
        /// The 8888 default is always overwritten by the constructor, which is the only way to
        /// create this type.
        /// </summary>
        public int nPort { get; set; } = 8888;

        public TCPShortCommParams(string szTCPIP, int nTCPPort)
        {
            szIP = szTCPIP;
            nPort = nTCPPort;
        }
    }
}
