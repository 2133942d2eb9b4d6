using MELVILIX.BLService;
using MELVILIX.DIComm;

namespace TNetManager
{
    /// <summary>
    /// One value of an EQ read-back.
    /// </summary>
    public class EQAxisItem
    {
        public double fAxis { get; set; }
    }

    /// <summary>
    /// 串口EQ回读解析
    /// </summary>
    public static class DYBLEQParameter
    {
        /// <summary>
        /// For a reply to EQ1EQ2..EQ7EQ8 (band pair 1..4, 0 for any other command), the biquad of
        /// the pair's first band record at 48 kHz: A1..A3 = a0..a2, n = frequency, B0..B2 = b0..b2
        /// and its on state (1 or 0). The record is [state 0xFF = bypass][type][freq][Q x100][slope]
        /// [gain (g+15) x10], multi-byte values big-endian.
        /// </summary>
        public static (List<EQAxisItem> list, int band) GetIIRHPF_LPF(CommMessage message)
        {
            int band = message.CmdType >= DeviceCmdType.EQ1EQ2 && message.CmdType <= DeviceCmdType.EQ7EQ8
                ? message.CmdType - DeviceCmdType.EQ1EQ2 + 1 : 0;
            byte[] d = message.Data;
            double freq = (d[2] << 8) | d[3], q = ((d[4] << 8) | d[5]) / 100.0, gain = (((d[7] << 8) | d[8]) - 150) / 10.0;
            double a = Math.Pow(10, gain / 40), w0 = 2 * Math.PI * freq / 48000, alpha = Math.Sin(w0) / (2 * Math.Max(q, 0.01));
            double[] values =
            {
                1 + alpha / a, -2 * Math.Cos(w0), 1 - alpha / a,
                freq,
                1 + alpha * a, -2 * Math.Cos(w0), 1 - alpha * a,
                d[0] == 0xFF ? 0 : 1,
            };
            return (values.Select(v => new EQAxisItem { fAxis = v }).ToList(), band);
        }
    }
}
