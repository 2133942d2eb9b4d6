using System.Net;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// 网络接口信息类
    /// </summary>
    public class NetworkInterLocalInfo
    {
        /// <summary>
        /// 本地IP地址
        /// </summary>
        public IPAddress LocalIP { get; set; }

        /// <summary>
        /// 子网掩码
        /// </summary>
        public IPAddress SubnetMask { get; set; }

        /// <summary>
        /// 广播地址
        /// </summary>
        public IPAddress BroadcastAddress { get; set; }

        /// <summary>
        /// 网络接口名称
        /// </summary>
        public string InterfaceName { get; set; }
    }
}
