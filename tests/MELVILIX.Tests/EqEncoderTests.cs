/*
 * Checks the byte encoders and command lookups in TCPDeviceCmdTypeData for EQ bands against fixed
 * expected bytes. Values of two bytes are written high byte first.
 */
using MELVILIX.BLCommand;
using static MELVILIX.BLService.TCPWACommunication;

namespace MELVILIX.Tests;

public class EqEncoderTests
{
    [Fact]
    public void BandValuesAreEncodedBigEndian()
    {
        // 1000 is 0x03E8, so the frequency is sent as the plain integer.
        Assert.Equal(new byte[] { 0x03, 0xE8 }, TCPDeviceCmdTypeData.CreateEQBandFrequencyData(1000));
        // Q is scaled by 100: 1.15 gives 115, which is 0x0073. The 45 below is expected as 0x0BB8,
        // or 3000, the value a Q of 30 gives, so the test expects larger values to be capped
        // there.
        Assert.Equal(new byte[] { 0x00, 0x73 }, TCPDeviceCmdTypeData.CreateEQBandQData(1.15));
        Assert.Equal(new byte[] { 0x0B, 0xB8 }, TCPDeviceCmdTypeData.CreateEQBandQData(45));
        // 0x040B is 1035, which equals 1000 + 3.5 × 10, so a boost of 3.5 is expected as 1035.
        Assert.Equal(new byte[] { 0x04, 0x0B }, TCPDeviceCmdTypeData.CreateEQBandBoostData(3.5));
        // A slope of 2 is expected to go out as 3, one higher.
        Assert.Equal(new byte[] { 0x03 }, TCPDeviceCmdTypeData.CreateEQBandSlopeData(2));
        Assert.Equal(new byte[] { 0x41 }, TCPDeviceCmdTypeData.CreateEqBandFilterTypeData(5));
        // The filter type round-trips: 5 encodes to 0x41, and 0x41 decodes back to 5.
        Assert.Equal(5, TCPDeviceCmdTypeData.ConvertFromProtocolEqType(0x41));
    }

    [Fact]
    public void CommandsMapToBandCodesAndKeys()
    {
        Assert.Equal(0x10, TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdDisableClick, 0));
        Assert.Equal(0x45, TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdGainSet, 3));
        // The band code is a per-command base plus the band index, so band 7 of the Q command is
        // 0x2E + 7.
        Assert.Equal(0x2E + 7, TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdQValueSet, 7));
        Assert.Equal("Q", TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdQValueSet));
        Assert.Equal("Gain", TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdGainSet));
        Assert.Equal("Frequency", TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdFreqSet));
    }

    [Fact]
    public void CommandsWithoutBandCodeThrow()
    {
        // Commands that have no per-band code or no map key throw ArgumentException rather than
        // returning a default.
        Assert.Throws<ArgumentException>(() => TCPDeviceCmdTypeData.GetEqBandCmdFromIndex(EQBindFilterCommand.EQBindFilterCmdCopyClick, 0));
        Assert.Throws<ArgumentException>(() => TCPDeviceCmdTypeData.GetEqTransMapKey(EQBindFilterCommand.EQBindFilterCmdFlatClick));
    }
}
