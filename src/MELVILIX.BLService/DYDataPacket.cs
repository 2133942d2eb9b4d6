/*
 * Defines the fixed 40-byte frame layout (offsets and lengths) and fields for a frame's decoded
 * parts; DYDataPacketBuilder writes outgoing frames using these offsets.
 */
namespace MELVILIX.BLService
{
    public class DYDataPacket
    {
        public const byte END_MARK = 0x0A;          // 数据包结尾标志
        public static readonly byte[] HEADER = new byte[] { 0x52, 0x53 };
        public const int DATA_LENGTH = 32;          // 数据域长度
        public const int HEADER_LENGTH = 6;         // 数据包头长度
        /// <summary>
        /// This offset follows the 6-byte header and the 32-byte data field (6 + 32 = 38), so the
        /// end mark takes the last byte, 39.
        /// </summary>
        public const int CHECKSUM_POSITION = 38;    // 校验位位置
        public const int PACKAGE_LENGTH = 40;       // 数据包长度
        public DeviceType DeviceType { get; set; }
        public byte DeviceId { get; set; }
        public PacketType PacketType { get; set; }
        public byte CmdType { get; set; }
        public int CmdData { get; set; }
        public byte[] Payload { get; set; }
    }
}
