/*
 * Tests that two real-input FFT routines give one magnitude per bin for half the sample count,
 * that a complex FFT of an impulse is flat, and that an FIR filter outputs its coefficients for an
 * impulse. Splitting input across calls on one filter must match a single call.
 */
using System;
using SpectralAnalysis;
using Xunit;

namespace Dormelia.Tests
{
    public class SpectrumTests
    {
        // 64 samples of a sine of amplitude 3 completing 8 cycles: all its energy is in bin 8.
        private static double[] Sine()
        {
            double[] x = new double[64];
            for (int i = 0; i < x.Length; i++)
                x[i] = 3 * Math.Sin(2 * Math.PI * 8 * i / 64);
            return x;
        }

        [Fact]
        public void SineAtBinFrequencyGivesItsAmplitudeInThatBin()
        {
            // Both real FFT implementations must meet the same expectation: 64 samples yield 32
            // magnitudes, 3.0 at bin 8 and zero elsewhere to six decimals.
            foreach (double[] mag in new[] { RealFFT.FFT(Sine()), new BasicRealFFT().fft(Sine()) })
            {
                Assert.Equal(32, mag.Length);
                for (int i = 0; i < mag.Length; i++)
                    Assert.Equal(i == 8 ? 3.0 : 0.0, mag[i], 6);
            }
        }

        [Fact]
        public void ImpulseHasFlatSpectrum()
        {
            double[] impulse = new double[16];
            // A unit impulse at sample 0 makes every DFT term equal to 1, so every bin's modulus
            // must be 1.
            impulse[0] = 1;
            foreach (Complex c in ComplexFFT.FFT(impulse))
                Assert.Equal(1.0, Complex.Mod(c), 9);
        }

        [Fact]
        public void FirImpulseGivesCoefficientsAndCallsContinueOneStream()
        {
            double[] coefficients = { 0.5, 0.25, 0.125 };
            FIRFilter fir = new FIRFilter(coefficients);
            Assert.Equal(new[] { 0.5, 0.25, 0.125, 0.0 }, fir.Filter(new[] { 1.0, 0, 0, 0 }));

            double[] input = { 1, 2, 3, 4, 5, 6 };
            double[] whole = new FIRFilter(coefficients).Filter(input);
            FIRFilter split = new FIRFilter(coefficients);
            // Reusing one instance carries history between calls, e.g. second[0] = 0.5·4 + 0.25·3
            // + 0.125·2 = 3.0.
            double[] first = split.Filter(new[] { 1.0, 2, 3 }), second = split.Filter(new[] { 4.0, 5, 6 });
            Assert.Equal(whole, new[] { first[0], first[1], first[2], second[0], second[1], second[2] });
        }
    }
}
