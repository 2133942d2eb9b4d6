/*
 * Parameters whose CommType is "TCPLong": an IP string and a port, both set by the constructor
 * (which always replaces the 8889 default), plus heartbeat, reconnect interval and reconnect limit
 * settings that default to 10, 5 and 10.
 */
namespace MELVILIX.DIComm
{
    /// <summary>
    /// TCPLONG模式通讯参数
    /// TCP/IP长连接，客户端
    /// </summary>
    public class TCPLongCommParams : CommParams
    {
        public string szIP { get; set; }
        public int nPort { get; set; } = 8889;
        public override string CommType => "TCPLong";
        public int HeartbeatInterval { get; set; } = 10; // 心跳间隔（秒）
        public int ReconnectInterval { get; set; } = 5; // 重连间隔（秒）
        public int MaxReconnectAttempts { get; set; } = 10; // 最大重连次数

        public TCPLongCommParams(string szTCPIP, int nTCPPort)
        {
            szIP = szTCPIP;
            nPort = nTCPPort;
        }
    }

}
