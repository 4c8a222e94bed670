/*
 * Parses the arguments as invariant-culture numbers and prints three results, one per line. The
 * first two are two FFT routines run on the same samples, and the third is a three-tap
 * equal-weight moving average.
 */
using System;
using System.Globalization;
using System.Linq;
using SpectralAnalysis;

namespace Example
{
    /// <summary>Prints the magnitude spectrum of the given samples and the samples through a moving average.</summary>
    static class SpectrumExample
    {
        public static void Run(string[] values)
        {
            double[] samples = values.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            Print("RealFFT.FFT      ", RealFFT.FFT(samples));
            Print("BasicRealFFT.fft ", new BasicRealFFT().fft(samples));
            Print("3-tap average    ", new FIRFilter(new[] { 1 / 3.0, 1 / 3.0, 1 / 3.0 }).Filter(samples));
        }

        private static void Print(string title, double[] values)
        {
            // Up to four decimals with trailing zeros dropped: 0.33333 prints as 0.3333 and 2.0 as
            // 2.
            Console.WriteLine(title + string.Join(" ", values.Select(v => v.ToString("0.####", CultureInfo.InvariantCulture))));
        }
    }
}
