using MELVILIX.BLService;
using System;
using System.Threading.Tasks;
namespace MELVILIX.DIComm
{
    /// <summary>
    /// Message shape for TCP traffic; the device number is 16-bit here, unlike the byte-sized
    /// DeviceId of the serial message. When NeedResponse is false, a caller can send without
    /// waiting on ResponseTcs, which matters for broadcasts.
    /// </summary>
    public class TCPCommMessage
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public ushort DeviceId { get; set; }

        /// <summary>
        /// 数据包类型
        /// </summary>
        public TCPWACommunication.PacketType PacketType { get; set; }

        /// <summary>
        /// 命令类型
        /// </summary>
        public byte CmdType { get; set; }

        /// <summary>
        /// 数据体长度
        /// </summary>
        public byte DataLen { get; set; }
        /// <summary>
        /// 数据体
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// 响应任务完成源（用于阻塞等待响应）
        /// </summary>
        public TaskCompletionSource<TCPCommMessage> ResponseTcs { get; set; }

        /// <summary>
        /// 发送超时时间（毫秒）
        /// </summary>
        public int TimeoutMs { get; set; } = 1000;

        /// <summary>
        /// 消息优先级
        /// </summary>
        public int Priority { get; set; } = 1;

        /// <summary>
        /// 目标IP地址（对于客户端模式，指定要连接的服务器IP）
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// 目标端口（对于客户端模式，指定要连接的服务器端口）
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 目标IP地址
        /// </summary>
        public string IPDestination { get; set; }

        /// <summary>
        /// 是否需要响应（对于广播消息，指定是否等待设备响应）
        /// </summary>
        public bool NeedResponse { get; set; }
    }
}
