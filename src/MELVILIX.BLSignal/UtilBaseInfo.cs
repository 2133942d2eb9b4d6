/*
 * Converts delays between feet, metres, milliseconds and sample counts at 343 m/s, builds
 * most-significant-byte-first payloads for gain and delay values, and maps frequency and gain to
 * and from canvas coordinates. MinMaxCanvasFreq and MinMaxCanvasGain hold shared, mutable bounds
 * that FrequencyToX, GainToY, XToFrequency and YToGain read. Their X and Y edges start at 0, so
 * they must be set, with max above min, before those methods are called.
 */
using System;

namespace MELVILIX.BLSignal
{

    public static class UtilBaseInfo
    {
        /// <summary>
        /// 170 ms over 8160 steps is exactly 48 steps per millisecond, i.e. one step per sample at
        /// 48 kHz.
        /// </summary>
        private const double MAX_DELAY_MS = 170.0;
        private const int MAX_ADDRESS = 8160;

        private const double feetToMeters = 0.3048;
        private const double soundSpeed = 343;

        public static double FeetToMeters(double feet)
        {
            return Math.Round(feet * feetToMeters, 3);
        }

        public static int MetersToMilliseconds(double meters)
        {
            return (int)Math.Round(meters / soundSpeed * 1000, 0, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Rounds twice, first to 3 decimals in metres and then to whole ms: 10 ft → 3.048 m →
        /// 8.886 → 9 ms.
        /// </summary>
        public static int FeetToMilliseconds(double feet)
        {
            return MetersToMilliseconds(FeetToMeters(feet));
        }

        public static double MillisecondsToMeters(double milliseconds)
        {
            return Math.Round(milliseconds / 1000.0 * soundSpeed, 3);
        }

        /// <summary>
        /// Not an exact inverse of FeetToMilliseconds: 9 ms → 3.087 m → 10.128 ft.
        /// </summary>
        public static double MillisecondsToFeet(double milliseconds)
        {
            return MetersToFeet(MillisecondsToMeters(milliseconds));
        }

        public static double MetersToFeet(double meters)
        {
            return Math.Round(meters / feetToMeters, 3);
        }

        public static class MinMaxCanvasFreq
        {
            public static double MinX = 0;
            public static double MaxX = 0;
            public static double MinFreq = 20;
            public static double MaxFreq = 20_000;
        }
        public static class MinMaxCanvasGain
        {
            public static double MinY = 0;
            public static double MaxY = 0;
            public static double MinGain = -15;
            public static double MaxGain = 15;
        }

        /// <summary>
        /// Clamps to 20 Hz–20 kHz, then places log10 of the frequency linearly across the width:
        /// with X edges 0 and 600, 200 Hz has a log ratio of 1/3 and lands at x = 200.
        /// </summary>
        public static double FrequencyToX(double frequency)
        {
            frequency = Math.Max(MinMaxCanvasFreq.MinFreq, Math.Min(MinMaxCanvasFreq.MaxFreq, frequency));
            double logRatio = (Math.Log10(frequency) - Math.Log10(MinMaxCanvasFreq.MinFreq)) /
                         (Math.Log10(MinMaxCanvasFreq.MaxFreq) - Math.Log10(MinMaxCanvasFreq.MinFreq));
            return MinMaxCanvasFreq.MinX + logRatio * (MinMaxCanvasFreq.MaxX - MinMaxCanvasFreq.MinX);
        }

        /// <summary>
        /// Clamps to ±15 dB and inverts the axis so that higher gain gets a smaller y: with Y edges
        /// 0 and 300, +15 dB → 0, 0 dB → 150 and −15 dB → 300.
        /// </summary>
        public static double GainToY(double gain)
        {
            gain = Math.Max(MinMaxCanvasGain.MinGain, Math.Min(MinMaxCanvasGain.MaxGain, gain));
            double normalized = (gain - MinMaxCanvasGain.MinGain) / (MinMaxCanvasGain.MaxGain - MinMaxCanvasGain.MinGain);
            return MinMaxCanvasGain.MaxY - normalized * (MinMaxCanvasGain.MaxY - MinMaxCanvasGain.MinY);
        }

        public static double XToFrequency(double x)
        {
            x = Math.Max(MinMaxCanvasFreq.MinX, Math.Min(MinMaxCanvasFreq.MaxX, x));
            double logMin = Math.Log10(MinMaxCanvasFreq.MinFreq);
            double logMax = Math.Log10(MinMaxCanvasFreq.MaxFreq);
            double normalized = (x - MinMaxCanvasFreq.MinX) / (MinMaxCanvasFreq.MaxX - MinMaxCanvasFreq.MinX);
            double logFreq = logMin + normalized * (logMax - logMin);
            return Math.Pow(10, logFreq);
        }
        /// <summary>
        /// The intermediate value counts gain upward from MinGain at MinY, the opposite of
        /// GainToY's axis, so it is negated and then rounded to 0.1 dB with ties to even. With Y
        /// edges 0 and 300, y = 75 gives −15 + 7.5 = −7.5, returned as 7.5.
        /// </summary>
        public static double YToGain(double y)
        {
            y = Math.Max(MinMaxCanvasGain.MinY, Math.Min(MinMaxCanvasGain.MaxY, y));
            double normalized = MinMaxCanvasGain.MinGain + (y - MinMaxCanvasGain.MinY) *
                        (MinMaxCanvasGain.MaxGain - MinMaxCanvasGain.MinGain) / (MinMaxCanvasGain.MaxY - MinMaxCanvasGain.MinY);
            return Math.Round(-normalized, 1, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Offsets the clamped dB by 80 into the range 0…92 and sends it as a 4-byte big-endian
        /// int: −10 dB → 70 → {0, 0, 0, 70}.
        /// </summary>
        public static byte[] ConvertGainToCmdData(int dBValue)
        {
            dBValue = ValidateGainValue(dBValue);
            byte[] cmdData = BitConverter.GetBytes(dBValue + 80);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(cmdData);
            }
            return cmdData;
        }

        /// <summary>
        /// Encodes (dB + 100)·10, i.e. 0.1 dB steps from 200 to 1120, as 16 bits big-endian: −3.5
        /// dB → 965 = 0x03C5 → {0x03, 0xC5}.
        /// </summary>
        public static byte[] ConvertTCPGainToCmdData(double dBValue)
        {
            dBValue = Math.Max(-80, Math.Min(12, dBValue));
            byte[] data = BitConverter.GetBytes((ushort)Math.Round((dBValue + 100) * 10));
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(data);
            }
            return data;
        }

        /// <summary>
        /// Clamps the gain value to -80 ~ +12 dB.
        /// </summary>
        public static int ValidateGainValue(int dBValue)
        {
            if (dBValue < -80)
            {
                dBValue = -80;
            }
            else if (dBValue > 12)
            {
                dBValue = 12;
            }
            return dBValue;
        }

        /// <summary>
        /// Divides the step count by 48 and rounds to 2 decimals: 100 → 2.0833 → 2.08.
        /// </summary>
        public static double ConvertDelayToMs(int delayValue)
        {
            return Math.Round(delayValue * MAX_DELAY_MS / MAX_ADDRESS, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The sample count, at 48 per ms, goes in the low two bytes of a 4-byte big-endian field:
        /// 10 ms → 480 = 0x01E0 → {0, 0, 0x01, 0xE0}.
        /// </summary>
        public static byte[] ConvertDisplayDelayCmdData(double displayDelayMs)
        {
            if (displayDelayMs < 0.0) displayDelayMs = 0.0;
            if (displayDelayMs > MAX_DELAY_MS) displayDelayMs = MAX_DELAY_MS;
            int delayValue = (int)Math.Round(displayDelayMs * 48.0);
            int flooredDelayValue = (int)Math.Floor(displayDelayMs * 48.0);

            // A rounded-up count overshoots the requested time by at most 0.5/48 ≈ 0.0104 ms; when
            // the overshoot passes 0.01 ms, the floored count is used instead. So 0.0105 ms (0.504
            // samples) rounds to 1, giving 0.0208 ms > 0.0205, and falls back to 0, while 0.011 ms
            // (0.528 samples) keeps 1.
            if (delayValue / 48.0 > displayDelayMs + 0.01)
            {
                delayValue = flooredDelayValue;
            }
            if (delayValue < 0) delayValue = 0;
            if (delayValue > MAX_ADDRESS) delayValue = MAX_ADDRESS;

            byte[] cmdData = new byte[4];
            cmdData[0] = 0x00;
            cmdData[1] = 0x00;
            cmdData[2] = (byte)((delayValue >> 8) & 0xFF);
            cmdData[3] = (byte)(delayValue & 0xFF);
            return cmdData;
        }

        /// <summary>
        /// The ms limit is whatever fits in 65535 samples, which is 1365.3125 ms at 48 kHz; at that
        /// rate 10 ms → 480 → {0x01, 0xE0}.
        /// </summary>
        public static byte[] ConvertDisplayTCPDelayCmdData(double displayDelayMs, int sampleRate = 48000)
        {
            double maxDelayMs = 65535.0 * 1000.0 / sampleRate;

            if (displayDelayMs < 0.0) displayDelayMs = 0.0;
            if (displayDelayMs > maxDelayMs) displayDelayMs = maxDelayMs;

            int delayValue = (int)Math.Round(displayDelayMs * sampleRate / 1000.0);

            if (delayValue < 0) delayValue = 0;
            if (delayValue > 65535) delayValue = 65535;

            byte[] cmdData = new byte[2];
            cmdData[0] = (byte)((delayValue >> 8) & 0xFF);
            cmdData[1] = (byte)(delayValue & 0xFF);

            return cmdData;
        }

        /// <summary>
        /// Adjust displayMs value based on display_delay_ms comparison (framework compensation)
        /// 根据display_delay_ms比较调整displayMs值（框架补偿）
        /// </summary>
        /// <param name="inputMs">Input delay value in milliseconds</param>
        /// <returns>Adjusted delay value</returns>
        public static double AdjustDelayMsForDisplay(double inputMs)
        {
            // Each test matches within ±0.001 ms and neighbouring windows cannot overlap, so at
            // most one test matches: 0.0305 → 0.04 and 0.12 → 0.13, while 0.015 or 0.36 pass
            // through unchanged.
            if (Math.Abs(inputMs - 0.01) < 0.001) return 0.02;
            if (Math.Abs(inputMs - 0.02) < 0.001) return 0.02;
            if (Math.Abs(inputMs - 0.03) < 0.001) return 0.04;
            if (Math.Abs(inputMs - 0.04) < 0.001) return 0.04;
            if (Math.Abs(inputMs - 0.05) < 0.001) return 0.04;
            if (Math.Abs(inputMs - 0.06) < 0.001) return 0.06;
            if (Math.Abs(inputMs - 0.07) < 0.001) return 0.06;
            if (Math.Abs(inputMs - 0.08) < 0.001) return 0.08;
            if (Math.Abs(inputMs - 0.09) < 0.001) return 0.08;
            if (Math.Abs(inputMs - 0.1) < 0.001) return 0.1;
            if (Math.Abs(inputMs - 0.11) < 0.001) return 0.1;
            if (Math.Abs(inputMs - 0.12) < 0.001) return 0.13;
            if (Math.Abs(inputMs - 0.13) < 0.001) return 0.13;
            if (Math.Abs(inputMs - 0.14) < 0.001) return 0.15;
            if (Math.Abs(inputMs - 0.15) < 0.001) return 0.15;
            if (Math.Abs(inputMs - 0.16) < 0.001) return 0.17;
            if (Math.Abs(inputMs - 0.17) < 0.001) return 0.17;
            if (Math.Abs(inputMs - 0.18) < 0.001) return 0.19;
            if (Math.Abs(inputMs - 0.19) < 0.001) return 0.19;
            if (Math.Abs(inputMs - 0.2) < 0.001) return 0.21;
            if (Math.Abs(inputMs - 0.21) < 0.001) return 0.21;
            if (Math.Abs(inputMs - 0.22) < 0.001) return 0.23;
            if (Math.Abs(inputMs - 0.23) < 0.001) return 0.23;
            if (Math.Abs(inputMs - 0.24) < 0.001) return 0.25;
            if (Math.Abs(inputMs - 0.25) < 0.001) return 0.25;
            if (Math.Abs(inputMs - 0.26) < 0.001) return 0.27;
            if (Math.Abs(inputMs - 0.27) < 0.001) return 0.27;
            if (Math.Abs(inputMs - 0.28) < 0.001) return 0.29;
            if (Math.Abs(inputMs - 0.29) < 0.001) return 0.29;
            if (Math.Abs(inputMs - 0.3) < 0.001) return 0.31;
            if (Math.Abs(inputMs - 0.31) < 0.001) return 0.31;
            if (Math.Abs(inputMs - 0.32) < 0.001) return 0.33;
            if (Math.Abs(inputMs - 0.33) < 0.001) return 0.33;
            if (Math.Abs(inputMs - 0.34) < 0.001) return 0.35;
            if (Math.Abs(inputMs - 0.35) < 0.001) return 0.35;

            // For other values, return as is
            return inputMs;
        }
    }
}
