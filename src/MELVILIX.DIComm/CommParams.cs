using MELVILIX.BLService;
using MELVILIX.BLService;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Buffers;
using System.Collections.Concurrent;
using MELVILIX.BLService;
using System.Net.Http;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// 通讯参数基础类
    /// </summary>
    public abstract class CommParams
    {
        /// <summary>
        /// 通讯类型标识
        /// </summary>
        public abstract string CommType { get; }
    }
}
