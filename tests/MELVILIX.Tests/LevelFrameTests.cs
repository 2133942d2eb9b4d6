/*
 * Checks that level data is read as five-byte groups chosen by index, and that a group past the
 * end or one with a wrong length byte is rejected.
 */
using MELVILIX.DIComm;

namespace MELVILIX.Tests;

public class LevelFrameTests
{
    [Fact]
    public void ParsesEachFiveByteGroup()
    {
        byte[] data = { 0xB1, 0x01, 0x02, 0x04, 0xD2, 0xB1, 0x02, 0x02, 0x03, 0xE8 };
        var udp = new UDPCommunication();

        var first = udp.ParseUDPLevelData(data, 0);
        var second = udp.ParseUDPLevelData(data, 1);

        // The raw value 0x04D2 = 1234 reads as 23 and 0x03E8 = 1000 reads as 0, which matches
        // value / 10 − 100.
        Assert.Equal((0xB1, 0x01, 23), (first.FC, first.AC, first.NcurValue));
        Assert.Equal((0xB1, 0x02, 0), (second.FC, second.AC, second.NcurValue));
    }

    [Fact]
    public void RejectsShortDataAndWrongLength()
    {
        var udp = new UDPCommunication();
        Assert.Throws<ArgumentException>(() => udp.ParseUDPLevelData(new byte[] { 0xB1, 0x01, 0x02, 0x04, 0xD2 }, 1));
        Assert.Throws<ArgumentException>(() => udp.ParseUDPLevelData(new byte[] { 0xB1, 0x01, 0x03, 0x04, 0xD2 }, 0));
    }
}
