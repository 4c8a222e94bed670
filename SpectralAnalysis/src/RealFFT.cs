using System;
using System.Linq;

namespace SpectralAnalysis
{
    /// <summary>
    /// Magnitude spectrum with the mean removed and zero-padding to a power of two, built on
    /// ComplexFFT.
    /// </summary>
    public class RealFFT
    {
        // Function to calculate the closest but higher power of two of a number
        public static int SizePow2(int n)
        {
            int x = 1;
            while (n > x)
            {
                x <<= 1;
                if (x == 0)
                    throw new ArithmeticException("Unable to stretch for FFT");
            }
            return x;
        }

        // Discrete Fourier Transform (DFT) in the real domain using Fast Fourier Trasnform (FFT)
        public static double[] FFT(double[] data)
        {

            // Compute the mean of the given input samples and substract it.
            double mean = 0;
            foreach (double d in data)
            {
                mean += d;
            }
            // An empty array gives a zero divisor and a NaN mean that no sample takes; the result
            // is a single zero DC bin.
            mean /= data.Length;
            double[] centered = new double[data.Length];
            int i = 0;
            foreach (double d in data)
            {
                // Subtracting the mean leaves bin 0 near zero, so a constant signal yields an
                // all-zero spectrum.
                centered[i] = d - mean;
                i++;
            }
            data = centered;

            // Check if the fft can be performed directly (fft works with power of 2)
            int NewSize = SizePow2(data.Length);
            Complex[] cData;

            if (data.Length == NewSize)
            {
                cData = ComplexFFT.FFT(data);
            }
            else
            {
                // Zero-padding is applied after mean removal, so padded samples do not shift the
                // DC bin.
                double[] Padded = (double[])data.Clone();
                Array.Resize(ref Padded, NewSize);
                cData = ComplexFFT.FFT(Padded);
            }

            // Compute the magnitude of all the frequencies
            double[] FFTout = new double[Math.Max(cData.Length / 2, 1)];

            // First component (DC) must be scalled  as 'n'
            FFTout[0] = Math.Sqrt(cData[0].real * cData[0].real + cData[0].imag * cData[0].imag) / cData.Length;

            // Remaining elements of the FFT result, which are different from the first element representing DC.
            // The FFT result, need to be scaled also with '2/n'. 
            // -----------------------------------------------------------------------
            for (i = 1; i < cData.Length / 2; i++)
                FFTout[i] = 2 * Math.Sqrt(cData[i].real * cData[i].real + cData[i].imag * cData[i].imag) / cData.Length;
            // Bin i corresponds to i / NewSize times the sample rate, not the original length.
            return FFTout;
        }
    }
}
