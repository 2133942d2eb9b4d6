namespace MELVILIX.DIComm
{
    /// <summary>
    /// UDP模式通讯参数
    /// Port is the local port the PC listens on for device replies and level frames.
    /// </summary>
    public class UDPCommParams : CommParams
    {
        public override string CommType => "UDP";

        public int Port { get; set; } = 8888;
    }
}
