using MELVILIX.BLService;

namespace MELVILIX.DIComm
{
    /// <summary>
    /// One command for one device in a batch: TCPLongManager and TCPShortManager build a 0x44
    /// frame from it and send it to IPDestination.
    /// </summary>
    public class DeviceCommandInfo
    {
        public ushort DeviceId { get; set; }

        public TCPWACommunication.PacketType PacketType { get; set; }

        public byte CmdType { get; set; }

        public byte[] CmdData { get; set; }

        public string IPDestination { get; set; }
    }
}
