using MELVILIX.BLService;
using System;
using System.Threading.Tasks;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// 通信消息类 - 使用USB转串口协议格式（简化版）
    /// </summary>
    public class CommMessage
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public byte DeviceId;

        /// <summary>
        /// 数据包类型
        /// </summary>
        public PacketType PacketType;

        /// <summary>
        /// 设备类型
        /// </summary>
        public DeviceType DeviceType;

        /// <summary>
        /// 命令类型
        /// </summary>
        public DeviceCmdType CmdType;

        /// <summary>
        /// 数据体
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// 响应任务完成源（用于阻塞等待响应）
        /// </summary>
        public TaskCompletionSource<CommMessage> ResponseTcs { get; set; }

        /// <summary>
        /// 发送超时时间（毫秒）
        /// </summary>
        public int TimeoutMs { get; set; } = 1000;

        /// <summary>
        /// 消息优先级
        /// </summary>
        public int Priority { get; set; } = 1;
    }
}
