using System;

namespace SpectralAnalysis
{
    /// <summary>
    /// Computes a one-sided magnitude spectrum of a real signal with an in-place radix-2 FFT; the
    /// fields n and nu are set per call, so one instance must not run two transforms at once.
    /// </summary>
    public class BasicRealFFT
    {

        /// <summary>
        /// n is the transform length and nu its base-2 logarithm, both rewritten by fft2 and read
        /// by bitrev.
        /// </summary>
        private int n, nu;

        // Function to calculate the closest but higher power of two of a number
        public static int SizePow2(int n)
        {
            // Returns 1 for any n of 1 or less, including zero and negative input.
            int x = 1;
            while (n > x)
            {
                x <<= 1;
                // Shifting past the top bit leaves zero, so this only throws when n exceeds the
                // largest positive power of two an int holds.
                if (x == 0)
                    throw new ArithmeticException("Unable to stretch for FFT");
            }
            return x;
        }

        // Calculate the bitreverse representation of a number
        private int bitrev(int j)
        {
            int j2;
            int j1 = j;
            int k = 0;
            // Reverses exactly the low nu bits of j; with nu = 3, 1 (001) becomes 4 (100) and 6
            // (110) becomes 3 (011).
            for (int i = 1; i <= nu; i++)
            {
                j2 = j1 / 2;
                // j1 - 2 * j2 is the lowest bit of j1, which is shifted onto the right of k.
                k = 2 * k + j1 - 2 * j2;
                j1 = j2;
            }
            return k;
        }

        public double[] fft(double[] x_original)
        {   // Resize for FFT

            // FFT Complete process
            // Pad with zero the double[] variable x. To make the lenght of x a power of two.
            // This will also ensure that all other variables in this functions will be a power of two
            int NewSize = SizePow2(x_original.Length);
            // The tail past the input length stays zero, so 5 samples become 8 with three zeros
            // appended.
            double[] x = new double[NewSize];
            Array.Copy(x_original, 0, x, 0, x_original.Length);
            return fft2(x);
        }

        // Discrete Fourier Transform (DFT) in the real domain using Fast Fourier Trasnform (FFT)
        public double[] fft2(double[] x)
        {
            // Initialize a few things
            n = x.Length;
            // Assumes x.Length is already a power of two; any other length leaves trailing samples
            // out of the butterfly stages.
            nu = (int)(Math.Log(n) / Math.Log(2));
            int n2 = n / 2;
            int nu1 = nu - 1;
            double[] xre = new double[n];
            double[] xim = new double[n];
            // Only the first n/2 bins are returned, because the upper half of a real input's
            // spectrum mirrors the lower half; a single sample still gets its DC bin.
            double[] mag = new double[Math.Max(n / 2, 1)];
            double tr, ti;

            // First thing, copy the input to the variable x in the complex domain
            for (int i = 0; i < n; i++)
            {
                xre[i] = x[i];
                xim[i] = 0.0f;
            }

            // FFT in itself (The FFT is implemented so as to make the time proportional to (n/2)log(n) 
            // rather than n^2) )
            int k = 0;
            // Each stage halves the butterfly span n2 and drops one bit from the twiddle index, so
            // the stage order matters.
            for (int l = 1; l <= nu; l++)
            {
                while (k < n)
                {
                    for (int i = 1; i <= n2; i++)
                    {
                        // The twiddle exponent is the bit-reversed top bits of k, because this
                        // decimation-in-frequency form leaves its output in bit-reversed order.
                        int p = bitrev(k >> nu1);
                        double arg = 2 * Math.PI * p / n;
                        double c = Math.Cos(arg);
                        double s = Math.Sin(arg);
                        tr = xre[k + n2] * c + xim[k + n2] * s;
                        ti = xim[k + n2] * c - xre[k + n2] * s;
                        xre[k + n2] = xre[k] - tr;
                        xim[k + n2] = xim[k] - ti;
                        xre[k] += tr;
                        xim[k] += ti;
                        k++;
                    }
                    k += n2;
                }
                k = 0;
                nu1--;
                n2 = n2 / 2;
            }

            // Perform the bitreverse to have the result in order
            for (int i = 0; i < n; i++)
            {
                // Swapping only when p > i exchanges each pair once; swapping on both visits would
                // undo it.
                int p = bitrev(i);
                if (p > i)
                {
                    tr = xre[i];
                    ti = xim[i];
                    xre[i] = xre[p];
                    xim[i] = xim[p];
                    xre[p] = tr;
                    xim[p] = ti;
                }
            }

            // Scaling : It is important to keep track of this scaling. Additionally it may be useful.
            // for example the first element of our result x[0] now contains the sum of all the inputs 
            // samples, therefore when we divide by the total number of fft points it will represent
            // the average of DC amplitude. 

            //First element of the FFT result, which the DC component needs to be scaled with 'n'
            mag[0] = Math.Sqrt(xre[0] * xre[0] + xim[0] * xim[0]) / n;

            //Remaining elements of the FFT result (Which are different from the first), need to be scaled also
            //with '2/n'.
            for (int i = 1; i < n / 2; i++)
                mag[i] = 2.0f * Math.Sqrt(xre[i] * xre[i] + xim[i] * xim[i]) / n;

            // For 8 samples of 1.0 the result is mag[0] = 1 and every other bin 0.
            return mag;
        }// End function FFT
    }
}
