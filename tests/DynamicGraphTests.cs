/*
 * Checks DynamicGraph's Signal on synthetic sine waves. It covers selecting and copying parts of a
 * signal, clipping values to a window, the cached spectrum, and a decimating low-pass filter
 * applied as samples are appended. Sine builds the input with timestamps counted from T0, and
 * PeakAfter measures the output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DynamicGraph;
using Xunit;

namespace Dormelia.Tests
{
    public class DynamicGraphTests
    {
        const long T0 = 630000000000000000;     // DateTime ticks of the first sample

        /// <summary>
        /// Sample i is stamped T0 + i * 1e7 / hertz ticks, truncated to a whole tick, so at 1024 Hz
        /// sample 1 sits 9765 ticks after T0; values have amplitude 1 at the given frequency.
        /// </summary>
        static List<timestampedDouble> Sine(int count, double hertz, double frequency)
        {
            List<timestampedDouble> samples = new List<timestampedDouble>();
            for (int i = 0; i < count; i++)
                samples.Add(new timestampedDouble(T0 + (long)(i * 1e7 / hertz), Math.Sin(2 * Math.PI * frequency * i / hertz)));
            return samples;
        }

        /// <summary>
        /// Largest absolute value from index skip on, starting from 0, so an empty range gives 0;
        /// skipping leaves out the first samples, where a filter's output has not settled.
        /// </summary>
        static double PeakAfter(Signal signal, int skip)
        {
            double peak = 0;
            for (int i = skip; i < signal.DataLength; i++)
                peak = Math.Max(peak, Math.Abs(signal.RawData[i].data));
            return peak;
        }

        [Fact]
        public void SignalSelectsSubsetsAndFindsTheSpectrumPeak()
        {
            Signal signal = new Signal("Accel X", 1024, Color.Red, true);
            signal.Append(Sine(1024, 1024, 100));
            // 1024 samples at 1024 Hz make 1 s, 10,000,000 ticks, although the first and last
            // timestamps lie only 9,990,234 ticks apart.
            Assert.Equal(10000000L, signal.Duration);

            // Arguments are start and end fractions: 0.25..0.5 of 1024 is samples 256 to 511, and
            // fractions outside 0..1 are expected to clamp to the whole signal.
            timestampedDouble[] part = signal.SelectedData(0.25f, 0.5f);
            Assert.Equal(256, part.Length);
            Assert.Equal(signal.RawData[256], part[0]);
            Assert.Equal(1024, signal.SelectedData(-1f, 2f).Length);

            Signal sub = signal.Subset(0.25f, 0.5f);
            Assert.Equal(256, sub.DataLength);
            Assert.Equal(2500000L, sub.Duration);
            Assert.Equal(signal.RawData[256], sub.RawData[0]);
            Assert.Equal(1024, signal.DataLength);

            Signal clipped = signal.Subset(0f, 1f, -0.5, 0.5);
            Assert.Equal(signal.Duration, clipped.Duration);
            Assert.True(double.IsNaN(clipped.RawData[1].data));     // 0.58 is above the window
            Assert.Equal(signal.RawData[5], clipped.RawData[5]);    // 0.07 is inside it
            Assert.InRange(clipped.MinMax.max, 0.45, 0.5);
            Assert.InRange(clipped.MinMax.min, -0.5, -0.45);

            // With 1024 samples the spectrum has 512 bins over 0..Hertz/2, so bin k is k * 1024 /
            // 2 / 512 = k Hz, and the 100 Hz tone of amplitude 1 must peak at bin 100 with 1.0.
            timestampedDouble[] spectrum = signal.FFT(0f, 1f);
            Assert.Equal(512, spectrum.Length);
            int peak = 0;
            for (int i = 0; i < spectrum.Length; i++)
                if (spectrum[i].data > spectrum[peak].data) peak = i;
            Assert.Equal(100.0, peak * signal.Hertz / 2 / spectrum.Length);
            Assert.Equal(1.0, spectrum[peak].data, 3);

            // FFT keeps its first result, whatever range is asked for, until ResetFFT; after that,
            // half the samples give 256 bins.
            Assert.Same(spectrum, signal.FFT(0f, 0.5f));
            signal.ResetFFT();
            Assert.Equal(256, signal.FFT(0f, 0.5f).Length);
        }

        [Fact]
        public void LowPassFilterKeepsTheLowToneRemovesTheHighToneAndHalvesTheRate()
        {
            // FilterLowPass(50, 1000, 500) cuts at 50 Hz and halves 1000 Hz to 500 Hz, so 2000
            // samples become 1000, keeping every second timestamp, 2 * 10000 ticks apart.
            Signal low = new Signal("low", 1000, Color.Blue, true);
            low.Append(Sine(2000, 1000, 10));
            low.Filters = new List<Filter> { new FilterLowPass(50, 1000, 500) };
            Signal high = new Signal("high", 1000, Color.Blue, true);
            high.Append(Sine(2000, 1000, 200));
            high.Filters = new List<Filter> { new FilterLowPass(50, 1000, 500) };

            Assert.Equal(500, low.Hertz);
            Assert.Equal(1000, low.DataLength);
            Assert.Equal(T0 + 2 * 10000, low.RawData[1].timeStamp);
            Assert.Equal("low (LP 50 Hz)", low.DetailedName);
            // Past the first 100 outputs the 10 Hz tone keeps about its full amplitude while the
            // 200 Hz tone falls under 0.01.
            Assert.InRange(PeakAfter(low, 100), 0.98, 1.02);
            Assert.InRange(PeakAfter(high, 100), 0.0, 0.01);

            // samples appended in two pieces, split at an odd count, are filtered as one stream
            Signal pieces = new Signal("low", 1000, Color.Blue, true);
            pieces.Filters = new List<Filter> { new FilterLowPass(50, 1000, 500) };
            List<timestampedDouble> samples = Sine(2000, 1000, 10);
            pieces.Append(samples.GetRange(0, 1001));
            pieces.Append(samples.GetRange(1001, 999));
            Assert.Equal(low.RawData, pieces.RawData);
        }
    }
}
