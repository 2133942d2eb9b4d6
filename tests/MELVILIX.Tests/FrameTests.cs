/*
 * Pins the byte layout of both frame builders: the 40-byte serial frame with a fixed ten-byte
 * start, a 32-byte payload area, a CRC8 and an end mark, and the TCP frame, whose size is its data
 * plus eight bytes, with a one-byte length field.
 */
using MELVILIX.BLService;
using TcpBuilder = MELVILIX.BLService.TCPWACommunication.DYDataPacketBuilder;

namespace MELVILIX.Tests;

public class FrameTests
{
    [Fact]
    public void SerialFrameHasHeaderCrcAndEndMark()
    {
        byte[] packet = DYDataPacketBuilder.CreateDeviceControlPacket(3, PacketType.CALL, DeviceType.L110A,
            DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(true));

        Assert.Equal(40, packet.Length);
        Assert.Equal(new byte[] { 0x52, 0x53, 0x03, 0x00, 0x01, 0x05, 0xFF, 0xFF, 0x00, 0x00 }, packet[..10]);
        Assert.All(packet[10..38], b => Assert.Equal(0, b));
        Assert.Equal(0x02, packet[38]);
        // The checksum covers the 36 bytes from index 2 through 37, so it leaves out the first two
        // bytes and the end mark.
        Assert.Equal(CalculateInfo.CalculateCheckCRC8(packet, 2, 36), packet[38]);
        Assert.Equal(0x0A, packet[39]);
    }

    [Fact]
    public void SerialPayloadOver32BytesIsCut()
    {
        byte[] payload = Enumerable.Repeat((byte)0x11, 50).ToArray();
        byte[] packet = DYDataPacketBuilder.CreateDeviceControlPacket(1, PacketType.CALL, DeviceType.L208A, DeviceCmdType.INFO, payload);

        Assert.Equal(40, packet.Length);
        // Only the first 32 of the 50 payload bytes fit, filling indices 6 to 37; the rest are
        // dropped and the end mark stays at 39.
        Assert.All(packet[6..38], b => Assert.Equal(0x11, b));
        Assert.Equal(0x0A, packet[39]);
    }

    [Fact]
    public void TcpFrameHasLengthCrcAndEof()
    {
        byte[] frame = TcpBuilder.CreateDeviceControlPacket(5, (byte)TCPWACommunication.PacketType.TCPCONTROL, 0x21, new byte[] { 0xBB });

        Assert.Equal(new byte[] { 0x44, 0x00, 0x05, 0x82, 0x21, 0x01, 0xBB, 0xE5, 0x59 }, frame);
    }

    [Fact]
    public void TcpFrameRejectsDataOverItsLimit()
    {
        byte[] frame = TcpBuilder.CreateDeviceControlPacket(1, 0xB1, 0x01, new byte[255]);
        Assert.Equal((8 + 255, (byte)255), (frame.Length, frame[5]));
        // The length sits in byte 5, so 255 data bytes give a 263-byte frame and 256 are refused.
        Assert.Throws<ArgumentException>(() => TcpBuilder.CreateDeviceControlPacket(1, 0xB1, 0x01, new byte[256]));
    }
}
