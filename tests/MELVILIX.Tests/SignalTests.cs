/*
 * Checks filter responses at a single frequency and the clamping of the TCP gain and delay
 * payloads.
 */
using MELVILIX.BLSignal;

namespace MELVILIX.Tests;

public class SignalTests
{
    [Fact]
    public void FilterResponsesAtTheirCornerFrequency()
    {
        var at1k = new List<double> { 1000 };

        double peq = SignalInfo.GenerateFilterResponse(SignalInfo.EQType(0, 0), 1000, at1k, 48000, 1.0, 6.0)[0].y;
        double lowPass = SignalInfo.GenerateFilterResponse(SignalInfo.EQType(3, 1), 1000, at1k)[0].y;

        // Precision 1 compares the values after rounding to one decimal: the peaking filter
        // reaches its full 6 dB at 1000 Hz and the low-pass is 3 dB down there.
        Assert.Equal(6.0, peq, 1);
        Assert.Equal(-3.0, lowPass, 1);
    }

    [Fact]
    public void TcpGainAndDelayPayloadsAreClamped()
    {
        Assert.Equal(new byte[] { 0x03, 0x84 }, UtilBaseInfo.ConvertTCPGainToCmdData(-10));
        // The gain is encoded as (gain + 100) × 10: −10 gives 900 = 0x0384, while 20 stops at
        // 0x0460 = 1120 (+12 dB) and −90 stops at 0x00C8 = 200 (−80 dB).
        Assert.Equal(new byte[] { 0x04, 0x60 }, UtilBaseInfo.ConvertTCPGainToCmdData(20));
        Assert.Equal(new byte[] { 0x00, 0xC8 }, UtilBaseInfo.ConvertTCPGainToCmdData(-90));
        Assert.Equal(new byte[] { 0x01, 0xE0 }, UtilBaseInfo.ConvertDisplayTCPDelayCmdData(10));
        Assert.Equal(new byte[] { 0xFF, 0xFF }, UtilBaseInfo.ConvertDisplayTCPDelayCmdData(5000));
        // A delay of 10 gives 0x01E0 = 480; 5000 saturates at 0xFFFF and −1 gives zero.
        Assert.Equal(new byte[] { 0x00, 0x00 }, UtilBaseInfo.ConvertDisplayTCPDelayCmdData(-1));
    }
}
