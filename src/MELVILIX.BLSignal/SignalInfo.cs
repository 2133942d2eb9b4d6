/*
 * Computes magnitude-response curves, in dB against frequency, for the filter names that EQType
 * produces. GenerateFilterResponse picks one of two paths by name. Low- and high-pass names get
 * one or more first- or second-order stages from CalcAllFilterCoefficients; each stage is
 * evaluated as a complex transfer function at z = e^{-jω} from CalcPhaseFactors, and the stages
 * are multiplied together. Every other name gets one biquad from CalcFilterCoefficients, evaluated
 * by a closed-form power formula over φ values from CalcPhiValues. In every tuple the a terms form
 * the numerator and b0 is 1, but the two paths store b1 and b2 with opposite signs, so tuples must
 * not cross paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MELVILIX.BLSignal
{
    public class SignalInfo
    {
        /// <summary>
        /// Unknown types fall back to PEQ. Any nslope value other than those tested gives the 6 dB
        /// name, and shelves only tell 1 apart from everything else, so EQType(3, 2) gives
        /// LOWPASS_24 while EQType(1, 2) gives LOW_SHELF_6. The returned strings are the case
        /// labels that the coefficient methods switch on.
        /// </summary>
        public static string EQType(int type, int nslope)
        {
            if (type == 0) return "PEQ";
            if (type == 1)
            {
                if (nslope == 1) return "LOW_SHELF_12";
                else return "LOW_SHELF_6";
            }
            if (type == 2)
            {
                if (nslope == 1) return "HIGH_SHELF_12";
                else return "HIGH_SHELF_6";
            }
            if (type == 3)
            {
                if (nslope == 1) return "LOWPASS_12";
                if (nslope == 2) return "LOWPASS_24";
                if (nslope == 3) return "LOWPASS_36";
                return "LOWPASS_6";
            }
            if (type == 4)
            {
                if (nslope == 1) return "HIGHPASS_12";
                if (nslope == 2) return "HIGHPASS_24";
                if (nslope == 3) return "HIGHPASS_36";
                return "HIGHPASS_6";
            }
            if (type == 5)
                return "NOTCH";
            return "PEQ";
        }

        /// <summary>
        /// Points are equally spaced in log10, so each is a fixed ratio above the last: 20 to 20000
        /// with 4 points gives a step of 1 and the points 20, 200, 2000, 20000. The bounds must be
        /// positive and there must be at least two points, since the step divides by pointCount −
        /// 1.
        /// </summary>
        public static double[] GenerateLogFrequencies(double fMin, double fMax, int pointCount)
        {
            double[] frequencies = new double[pointCount];
            double logMin = Math.Log10(fMin);
            double logMax = Math.Log10(fMax);
            double step = (logMax - logMin) / (pointCount - 1);

            for (int i = 0; i < pointCount; i++)
            {
                frequencies[i] = Math.Pow(10, logMin + i * step);
            }
            return frequencies;
        }

        /// <summary>
        /// Returns (frequency, dB) pairs in input order. Names beginning HIGHPASS or LOWPASS use
        /// the fixed stage Qs from CalcAllFilterCoefficients; all other names use q and gain (in
        /// dB) in a single biquad. An unsupported name throws ArgumentException from whichever
        /// coefficient method receives it.
        /// </summary>
        public static List<(double x, double y)> GenerateFilterResponse(
        string filterType,
        double frequency,
        List<double> frequencies,
        double sampleRate = 48000.0,
        double q = 0.707,
        double gain = 1.0)
        {
            if (filterType.StartsWith("HIGHPASS") || filterType.StartsWith("LOWPASS"))
            {
                var phaseFactors = CalcPhaseFactors(frequencies, sampleRate);
                var coeffsList = CalcAllFilterCoefficients(filterType, frequency, sampleRate, q, gain);
                var magnitudeResponses = CalcCascadedMagnitudeResponse(coeffsList, phaseFactors);
                return frequencies.Zip(magnitudeResponses, (f, r) => (f, r)).ToList();
            }
            else
            {
                var phiValues = CalcPhiValues(frequencies, sampleRate);
                var coeffs = CalcFilterCoefficients(filterType, frequency, sampleRate, q, gain);
                var magnitudeResponses = CalcMagnitudeResponse(coeffs, phiValues);
                return frequencies.Zip(magnitudeResponses, (f, r) => (f, r)).ToList();
            }
        }
        /// <summary>
        /// For each frequency, every stage is evaluated as H = (a0 + a1·z + a2·z²)/(b0 + b1·z +
        /// b2·z²) and the stage magnitudes are multiplied. The product is an amplitude ratio, hence
        /// 20·log10.
        /// </summary>
        private static List<double> CalcCascadedMagnitudeResponse(
            List<(double b0, double b1, double b2, double a0, double a1, double a2)> coeffsList,
            List<Complex> phaseFactors)
        {
            var magnitudeResponses = new List<double>();

            for (int i = 0; i < phaseFactors.Count; i++)
            {
                double totalMagnitude = 1.0;
                foreach (var coeffs in coeffsList)
                {
                    var e = phaseFactors[i];
                    var e2 = e * e;
                    var numerator = coeffs.a0 + coeffs.a1 * e + coeffs.a2 * e2;
                    var denominator = coeffs.b0 + coeffs.b1 * e + coeffs.b2 * e2;
                    var response = numerator / denominator;
                    totalMagnitude *= response.Magnitude;
                }
                // The 1e-10 floor keeps log10 finite at an exact zero, so the curve bottoms out at
                // −200 dB.
                magnitudeResponses.Add(20 * Math.Log10(Math.Max(totalMagnitude, 1e-10)));
            }
            return magnitudeResponses;
        }
        /// <summary>
        /// Stage Qs are the Butterworth section values for orders 2, 4 and 6. At the corner
        /// frequency each second-order section's magnitude equals its Q, so LOWPASS_24 gives 0.541
        /// × 1.31 ≈ 0.709 and LOWPASS_36 gives 0.518 × 0.707 × 1.93 ≈ 0.707, both about −3 dB.
        /// </summary>
        private static List<(double b0, double b1, double b2, double a0, double a1, double a2)> CalcAllFilterCoefficients(
            string filterType, double freq, double sampleRate, double q, double gain)
        {
            double w0 = 2 * Math.PI * freq / sampleRate;
            double cos_w0 = Math.Cos(w0);
            double sin_w0 = Math.Sin(w0);
            var coeffsList = new List<(double, double, double, double, double, double)>();

            switch (filterType)
            {
                // 6dB斜率
                case "LOWPASS_6":
                    coeffsList.Add(CalcFirstOrderLowpass(w0));
                    break;
                case "HIGHPASS_6":
                    coeffsList.Add(CalcFirstOrderHighpass(w0));
                    break;

                // 12dB斜率  Butterworth Q = 0.707
                case "LOWPASS_12":
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 0.707));
                    break;
                case "HIGHPASS_12":
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 0.707));
                    break;

                // 24dB斜率
                case "LOWPASS_24":
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 0.541));
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 1.31));
                    break;
                case "HIGHPASS_24":
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 0.541));
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 1.31));
                    break;

                // 36dB斜率
                case "LOWPASS_36":
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 0.518));
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 0.707));
                    coeffsList.Add(CalcSecondOrderLowpass(sin_w0, cos_w0, 1.93));
                    break;
                case "HIGHPASS_36":
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 0.518));
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 0.707));
                    coeffsList.Add(CalcSecondOrderHighpass(sin_w0, cos_w0, 1.93));
                    break;

                default:
                    throw new ArgumentException("Unsupported filter type: " + filterType);
            }
            return coeffsList;
        }

        /// <summary>
        /// Builds z = e^{-jω} = cos ω − j·sin ω, the unit-delay term that the cascaded evaluator
        /// squares for the second-order coefficient.
        /// </summary>
        private static List<Complex> CalcPhaseFactors(List<double> frequencies, double sampleRate)
        {
            var result = new List<Complex>();
            foreach (var freq in frequencies)
            {
                double w = 2 * Math.PI * freq / sampleRate;
                double cos_w = Math.Cos(-w);
                double sin_w = Math.Sin(-w);
                result.Add(new Complex(cos_w, sin_w));
            }
            return result;
        }
        /// <summary>
        /// φ = 4·sin²(ω/2) runs from 0 at DC to 4 at half the sample rate; for example, 12 kHz at
        /// 48 kHz gives ω = π/2 and φ = 2.
        /// </summary>
        private static List<double> CalcPhiValues(List<double> frequencies, double sampleRate)
        {
            var result = new double[frequencies.Count];
            for (int i = 0; i < frequencies.Count; i++)
            {
                var freq = frequencies[i];
                var w = 2 * Math.PI * freq / sampleRate;
                result[i] = 4.0 * Math.Pow(Math.Sin(w / 2.0), 2);
            }
            return result.ToList();
        }
        /// <summary>
        /// Bilinear first-order low-pass with t = tan(w0/2): numerator t(1 + z) over denominator (1
        /// + t) − (1 − t)z, both divided by 1 + t. It gives 0 dB at DC, a zero at half the sample
        /// rate and a magnitude of 1/√2 at w0.
        /// </summary>
        private static (double b0, double b1, double b2, double a0, double a1, double a2) CalcFirstOrderLowpass(double w0)
        {
            double tan_half = Math.Tan(w0 / 2);
            double denom = 1 + tan_half;
            return (
                b0: 1,
                b1: -(1 - tan_half) / denom,
                b2: 0,
                a0: tan_half / denom,
                a1: tan_half / denom,
                a2: 0
            );
        }
        /// <summary>
        /// Same denominator as the first-order low-pass; the numerator (1 − z)/(1 + t) puts the
        /// zero at DC and gives 0 dB at half the sample rate.
        /// </summary>
        private static (double b0, double b1, double b2, double a0, double a1, double a2) CalcFirstOrderHighpass(double w0)
        {
            double tan_half = Math.Tan(w0 / 2);
            double denom = 1 + tan_half;
            return (
                b0: 1,
                b1: -(1 - tan_half) / denom,
                b2: 0,
                a0: 1 / denom,
                a1: -1 / denom,
                a2: 0
            );
        }

        /// <summary>
        /// alpha = sin(w0)/(2q), and every term is divided by 1 + alpha so that b0 is 1. b1 and b2
        /// enter the cascaded denominator as 1 + b1·z + b2·z², and at w0 the magnitude equals q.
        /// </summary>
        private static (double b0, double b1, double b2, double a0, double a1, double a2) CalcSecondOrderLowpass(
            double sin_w0, double cos_w0, double q)
        {
            double alpha = sin_w0 / (2 * q);
            double denom = 1 + alpha;
            return (
                b0: 1,
                b1: -2 * cos_w0 / denom,
                b2: (1 - alpha) / denom,
                a0: (1 - cos_w0) / 2 / denom,
                a1: (1 - cos_w0) / denom,
                a2: (1 - cos_w0) / 2 / denom
            );
        }
        /// <summary>
        /// Same denominator as the second-order low-pass; the numerator (1 + cos w0)/2·(1 − 2z +
        /// z²) gives a double zero at DC and 0 dB at half the sample rate.
        /// </summary>
        private static (double b0, double b1, double b2, double a0, double a1, double a2) CalcSecondOrderHighpass(
            double sin_w0, double cos_w0, double q)
        {
            double alpha = sin_w0 / (2 * q);
            double denom = 1 + alpha;
            return (
                b0: 1,
                b1: -2 * cos_w0 / denom,
                b2: (1 - alpha) / denom,
                a0: (1 + cos_w0) / 2 / denom,
                a1: -(1 + cos_w0) / denom,
                a2: (1 + cos_w0) / 2 / denom
            );
        }
        /// <summary>
        /// Every case stores b1 and b2 negated, so the denominator is 1 − b1·z − b2·z²;
        /// CalcMagnitudeResponse undoes this. Low- and high-pass names reach the default case and
        /// throw.
        /// </summary>
        private static (double b0, double b1, double b2, double a0, double a1, double a2) CalcFilterCoefficients(
                string filterType, double freq, double sampleRate, double q, double gain)
        {
            double w0 = 2 * Math.PI * freq / sampleRate;
            double alpha = Math.Sin(w0) / (2 * q);
            // Dividing by 40 makes A the square root of the linear gain: 6 dB gives A ≈ 1.41, and
            // the peak and shelf cases reach A² ≈ 2 (6 dB) at full effect.
            double A = Math.Pow(10, gain / 40.0); // gain in dB to linear gain
            double cos_w0 = Math.Cos(w0);
            double sin_w0 = Math.Sin(w0);

            switch (filterType)
            {
                // The numerator is scaled by alpha, so the centre frequency sits at 0 dB, with
                // zeros at DC and at half the sample rate.
                case "BANDPASS":
                    {
                        double denom = 1 + alpha;
                        return (
                            b0: 1,
                            b1: 2 * cos_w0 / denom,
                            b2: -(1 - alpha) / denom,
                            a0: alpha / denom,
                            a1: 0,
                            a2: -alpha / denom
                        );
                    }
                case "NOTCH":
                    {
                        double denom = 1 + alpha;
                        return (
                            b0: 1,
                            b1: 2 * cos_w0 / denom,
                            b2: -(1 - alpha) / denom,
                            a0: 1 / denom,
                            a1: -2 * cos_w0 / denom,
                            a2: 1 / denom
                        );
                    }
                // K = tan(π·freq/sampleRate) = tan(w0/2). The numerator −c + z over 1 − c·z has
                // magnitude 1 at every frequency, so this type plots as a flat 0 dB line.
                case "ALLPASS_1":
                    {
                        double K = Math.Tan(Math.PI * freq / sampleRate);
                        double c = (K - 1) / (K + 1);
                        return (
                            b0: 1,
                            b1: c,
                            b2: 0,
                            a0: -c,
                            a1: 1,
                            a2: 0
                        );
                    }
                // a2 is (1 + alpha)/denom, which equals 1. The numerator mirrors the denominator,
                // so the magnitude is again 0 dB everywhere.
                case "ALLPASS_2":
                    {
                        double denom = 1 + alpha;
                        return (
                            b0: 1,
                            b1: 2 * cos_w0 / denom,
                            b2: -(1 - alpha) / denom,
                            a0: (1 - alpha) / denom,
                            a1: -2 * cos_w0 / denom,
                            a2: 1
                        );
                    }
                // The divisor 1 + alpha/A, set against numerator terms built with alpha·A, makes
                // the centre gain A², i.e. the full dB gain, with the response returning to 0 dB
                // away from w0.
                case "PARAMETRIC":
                case "PEQ":
                    {
                        double denom = 1 + alpha / A;
                        return (
                            b0: 1,
                            b1: 2 * cos_w0 / denom,
                            b2: -(1 - alpha / A) / denom,
                            a0: (1 + alpha * A) / denom,
                            a1: -2 * cos_w0 / denom,
                            a2: (1 - alpha * A) / denom
                        );
                    }
                // Here alpha holds the whole 2·√A·alpha term of the Q-based shelf, computed from
                // shelf slope s instead of q. With s = 0.5 the root is exactly A + 1, giving (A +
                // 1)·sin w0. With s = 1 it is sqrt(2A)·sin w0, which is always smaller, hence the
                // steeper transition. Full gain A² is reached at DC and 0 dB at half the sample
                // rate.
                case "LOW_SHELF_6":
                    {
                        const double s = 0.5;
                        alpha = Math.Sqrt((A * A + 1) / s - (A - 1) * (A - 1)) * sin_w0;

                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double denom = ap1 + am1 * cos_w0 + alpha;
                        // The root is never negative, so alpha drops below zero only where sin w0
                        // does, for example when freq lies between half the sample rate and the
                        // sample rate. The branch then sets alpha to 0 and the divisor to 2.
                        if (alpha < 0) { alpha = 0; denom = 2; }

                        return (
                            b0: 1,
                            b1: 2 * (am1 + ap1 * cos_w0) / denom,
                            b2: -(ap1 + am1 * cos_w0 - alpha) / denom,
                            a0: A * (ap1 - am1 * cos_w0 + alpha) / denom,
                            a1: 2 * A * (am1 - ap1 * cos_w0) / denom,
                            a2: A * (ap1 - am1 * cos_w0 - alpha) / denom
                        );
                    }
                // The s = 1 variant; alpha and the guard behave as in LOW_SHELF_6.
                case "LOW_SHELF_12":
                    {
                        const double s = 1.0;
                        alpha = Math.Sqrt((A * A + 1) / s - (A - 1) * (A - 1)) * sin_w0;

                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double denom = ap1 + am1 * cos_w0 + alpha;
                        if (alpha < 0) { alpha = 0; denom = 2; }

                        return (
                            b0: 1,
                            b1: 2 * (am1 + ap1 * cos_w0) / denom,
                            b2: -(ap1 + am1 * cos_w0 - alpha) / denom,
                            a0: A * (ap1 - am1 * cos_w0 + alpha) / denom,
                            a1: 2 * A * (am1 - ap1 * cos_w0) / denom,
                            a2: A * (ap1 - am1 * cos_w0 - alpha) / denom
                        );
                    }
                // Q-based low shelf: alpha comes from q, and the 2·√A·alpha term is formed in
                // place.
                case "LOW_SHELF":
                case "LOW_SHELF_Q":
                    {
                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double sqrtA = Math.Sqrt(A);
                        double denom = ap1 + am1 * cos_w0 + 2 * sqrtA * alpha;
                        return (
                            b0: 1,
                            b1: 2 * (am1 + ap1 * cos_w0) / denom,
                            b2: -(ap1 + am1 * cos_w0 - 2 * sqrtA * alpha) / denom,
                            a0: A * (ap1 - am1 * cos_w0 + 2 * sqrtA * alpha) / denom,
                            a1: 2 * A * (am1 - ap1 * cos_w0) / denom,
                            a2: A * (ap1 - am1 * cos_w0 - 2 * sqrtA * alpha) / denom
                        );
                    }
                // High shelf: the signs on am1·cos_w0 swap relative to the low shelf, putting A²
                // at half the sample rate and 0 dB at DC. Alpha and the guard behave as in
                // LOW_SHELF_6.
                case "HIGH_SHELF_6":
                    {
                        const double s = 0.5;
                        alpha = Math.Sqrt((A * A + 1) / s - (A - 1) * (A - 1)) * sin_w0;

                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double denom = ap1 - am1 * cos_w0 + alpha;
                        if (alpha < 0) { alpha = 0; denom = 2; }

                        return (
                            b0: 1,
                            b1: -2 * (am1 - ap1 * cos_w0) / denom,
                            b2: -(ap1 - am1 * cos_w0 - alpha) / denom,
                            a0: A * (ap1 + am1 * cos_w0 + alpha) / denom,
                            a1: -2 * A * (am1 + ap1 * cos_w0) / denom,
                            a2: A * (ap1 + am1 * cos_w0 - alpha) / denom
                        );
                    }
                case "HIGH_SHELF_12":
                    {
                        const double s = 1.0;
                        alpha = Math.Sqrt((A * A + 1) / s - (A - 1) * (A - 1)) * sin_w0;

                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double denom = ap1 - am1 * cos_w0 + alpha;
                        if (alpha < 0) { alpha = 0; denom = 2; }

                        return (
                            b0: 1,
                            b1: -2 * (am1 - ap1 * cos_w0) / denom,
                            b2: -(ap1 - am1 * cos_w0 - alpha) / denom,
                            a0: A * (ap1 + am1 * cos_w0 + alpha) / denom,
                            a1: -2 * A * (am1 + ap1 * cos_w0) / denom,
                            a2: A * (ap1 + am1 * cos_w0 - alpha) / denom
                        );
                    }
                case "HIGH_SHELF":
                case "HIGH_SHELF_Q":
                    {
                        double ap1 = A + 1;
                        double am1 = A - 1;
                        double sqrtA = Math.Sqrt(A);
                        double denom = ap1 - am1 * cos_w0 + 2 * sqrtA * alpha;
                        return (
                            b0: 1,
                            b1: -2 * (am1 - ap1 * cos_w0) / denom,
                            b2: -(ap1 - am1 * cos_w0 - 2 * sqrtA * alpha) / denom,
                            a0: A * (ap1 + am1 * cos_w0 + 2 * sqrtA * alpha) / denom,
                            a1: -2 * A * (am1 + ap1 * cos_w0) / denom,
                            a2: A * (ap1 + am1 * cos_w0 - 2 * sqrtA * alpha) / denom
                        );
                    }
                default:
                    throw new ArgumentException("Unsupported filter type: " + filterType);
            }
        }

        /// <summary>
        /// For a coefficient triple p, the power is (p0 + p1 + p2)² + (p0·p2·φ − (p1·(p0 + p2) +
        /// 4·p0·p2))·φ. The numerator uses the a terms, and the denominator uses b0, −b1, −b2 to
        /// undo the negated storage. Both values are powers, hence 10·log10 of each. At φ = 0 (DC)
        /// the result reduces to 20·log10|(a0 + a1 + a2)/(b0 − b1 − b2)|. No floor is applied here.
        /// </summary>
        private static List<double> CalcMagnitudeResponse(
            (double b0, double b1, double b2, double a0, double a1, double a2) coeffs,
            List<double> phiValues)
        {
            var result = new double[phiValues.Count];
            for (int i = 0; i < phiValues.Count; i++)
            {
                var e = phiValues[i];
                result[i] = 10 * Math.Log10(Math.Pow((coeffs.a0 + coeffs.a1 + coeffs.a2), 2) +
                    (coeffs.a0 * coeffs.a2 * e - (coeffs.a1 * (coeffs.a0 + coeffs.a2) + 4.0 * coeffs.a0 * coeffs.a2)) * e)
                  - 10 * Math.Log10(Math.Pow(coeffs.b0 - coeffs.b1 - coeffs.b2, 2) +
                    (coeffs.b0 * -coeffs.b2 * e - (-coeffs.b1 * (coeffs.b0 - coeffs.b2) + 4.0 * coeffs.b0 * -coeffs.b2)) * e);
            }
            return result.ToList();
        }
    }
}
