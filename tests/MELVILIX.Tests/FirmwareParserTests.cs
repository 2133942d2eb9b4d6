/*
 * Checks FirmwareParser on a temporary file: name fields, size, payload size, packet count, input
 * checks and the CRC byte order.
 */
using MELVILIX.BLService;

namespace MELVILIX.Tests;

public class FirmwareParserTests
{
    [Fact]
    public void ParsesNameAndSizesAFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "L208A_Ver1.2.3_20240101_Beta.bin");
        byte[] image = new byte[5000];
        image[3] = 100; // bytes 2..3: header length, big-endian
        File.WriteAllBytes(path, image);

        var info = FirmwareParser.ParseFirmwareFile(path);

        Assert.Equal(("L208A", "1.2.3", "20240101", "Beta"), (info.Model, info.Version, info.Date, info.Stage));
        Assert.Equal(5000, info.FileSize);
        // Read low byte first, these bytes give 0x1324, which is 4900: the 5000-byte file less its
        // 100-byte header.
        Assert.Equal(new byte[] { 0x24, 0x13, 0x00, 0x00 }, FirmwareParser.CalculateAlignedFirmwareSize(info.FileData));
        // 4900 bytes in 1024-byte blocks need 5 packets, the last one partly full.
        Assert.Equal(5, FirmwareParser.SplitPacketCount(info.FileData));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MissingOrShortInputIsRejected()
    {
        Assert.Throws<FileNotFoundException>(() => FirmwareParser.ParseFirmwareFile("/nonexistent/x.bin"));
        // Three bytes cannot hold the header length kept in bytes 2..3, so the call is rejected.
        Assert.Throws<ArgumentException>(() => FirmwareParser.SplitPacketCount(new byte[3]));
    }

    [Fact]
    public void Crc16ModbusIsSentHighByteFirst()
    {
        // 0x4B37 is the standard CRC-16/MODBUS check value for "123456789", and the test expects
        // the high byte first.
        Assert.Equal(new byte[] { 0x4B, 0x37 }, FirmwareParser.Crc16Modbus(System.Text.Encoding.ASCII.GetBytes("123456789")));
    }
}
