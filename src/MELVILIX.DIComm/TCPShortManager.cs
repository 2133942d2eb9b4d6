/*
 * Sends device commands over one-shot TCP connections. Each call builds a 0x44 control frame,
 * connects to the device address on the configured port, writes the frame and closes the
 * connection. Clients still in flight are kept in a concurrent dictionary, so RemoveAllDevices and
 * Dispose can close them from another thread. A batch is awaited command by command, so one
 * connection is closed before the next one opens. Send failures, including the timeout, go to the
 * debug output and are not rethrown, and MessageSent is raised only after a successful write.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using static MELVILIX.BLService.TCPWACommunication;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// TCP短连接管理：每条命令建立一次连接，发送一帧后关闭。
    /// The frame is the 0x44 frame of TCPWACommunication.DYDataPacketBuilder; it goes to
    /// IPDestination on the short-connection port (TCPShortCommParams, 8888).
    /// </summary>
    public class TCPShortManager : IDisposable
    {
        private readonly int _port;
        /// <summary>
        /// Used as a concurrent set of open clients; the bool value carries nothing.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, bool> _openClients = new ConcurrentDictionary<TcpClient, bool>();

        /// <summary>
        /// Raised after the frame has been written, and never for a send that failed.
        /// </summary>
        public event EventHandler<TCPCommMessage> MessageSent;

        public TCPShortManager(int nPort = 8888)
        {
            _port = nPort;
        }

        /// <summary>
        /// 发送设备命令
        /// </summary>
        public async Task SendDeviceCommand(ushort deviceId, PacketType packetType, byte cmdType,
            byte[] cmdData, string ipDestination)
        {
            var data = DYDataPacketBuilder.CreateDeviceControlPacket(deviceId, (byte)packetType, cmdType, cmdData);
            // IPAddress "PC" marks the sending side in the message handed to MessageSent
            // listeners.
            var message = new TCPCommMessage
            {
                PacketType = packetType,
                CmdType = cmdType,
                DeviceId = deviceId,
                Data = data,
                IPAddress = "PC",
                IPDestination = ipDestination,
                Port = _port,
                DataLen = (byte)data.Length
            };

            var client = new TcpClient();
            // The client is registered before connecting, so RemoveAllDevices can also close a
            // connect that is still pending.
            _openClients.TryAdd(client, true);
            try
            {
                // One 3000 ms token covers both the connect and the write. When it fires, the
                // awaited call throws and the catch below only logs it.
                using var timeout = new CancellationTokenSource(3000);
                await client.ConnectAsync(ipDestination, _port, timeout.Token);
                // No reply is read. The connection closes in finally right after the write.
                await client.GetStream().WriteAsync(data, timeout.Token);
                OnMessageSent(message);
            }
            catch (Exception ex)
            {
                // 记录发送错误
                System.Diagnostics.Debug.WriteLine($"短连接发送失败: {ex.Message}");
            }
            finally
            {
                // If RemoveAllDevices has already taken this client, TryRemove fails here and
                // Dispose runs a second time, which a TcpClient accepts.
                _openClients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        /// <summary>
        /// 批量发送设备命令：按顺序逐条发送
        /// </summary>
        public async Task SendDeviceBatchCommands(List<DeviceCommandInfo> deviceCommands)
        {
            // A failed command does not stop the rest, because SendDeviceCommand swallows its
            // exceptions. An empty list sends nothing.
            foreach (var command in deviceCommands)
            {
                await SendDeviceCommand(command.DeviceId, command.PacketType, command.CmdType, command.CmdData, command.IPDestination);
            }
        }

        /// <summary>
        /// 关闭所有仍在进行的短连接，返回关闭的数量
        /// </summary>
        public int RemoveAllDevices()
        {
            int count = 0;
            // Keys is a snapshot, and TryRemove makes sure a client that a finishing send removes
            // at the same time is neither disposed nor counted twice here.
            foreach (var client in _openClients.Keys)
            {
                if (_openClients.TryRemove(client, out _))
                {
                    // Disposing a client whose connect or write is still running makes that await
                    // throw, and SendDeviceCommand logs it.
                    client.Dispose();
                    count++;
                }
            }
            return count;
        }

        public void Dispose()
        {
            // Only the open connections are closed. The port and the dictionary stay valid, so a
            // later send still works.
            RemoveAllDevices();
        }

        protected virtual void OnMessageSent(TCPCommMessage message)
        {
            MessageSent?.Invoke(this, message);
        }
    }
}
