/*
 * Computes an iterative radix-2 discrete Fourier transform of real samples. BitReverseCopy
 * scatters the input into bit-reversed positions as complex values, and FFT then merges them in
 * place through log2(n) butterfly stages. The input length must be a power of two for the scatter
 * to stay in range, and RealFFT pads its data before calling.
 */
namespace SpectralAnalysis
{
    public class ComplexFFT
    {

        // Calculate the base-2 log of 'n
        private static int Log2(int n)
        {
            // Returns the smallest res with 2^res ≥ n, e.g. 8 → 3, 5 → 3, 1 → 0; the break ends
            // the loop if the shift overflows to zero.
            int log = 1, res = 0;
            while (log < n)
            {
                res++;
                log <<= 1;
                if (log == 0) break;
            }
            return res;
        }

        // Perform bit reversal of 'bits' bits
        private static int BitReverse(int k, int bits)
        {
            // hi walks down from the top bit while lo walks up, copying bit i to bit bits-1-i;
            // e.g. k = 6 (110) with 3 bits gives 3 (011).
            int hi = 1 << (bits - 1);
            int lo = 1;
            int res = 0;
            while (hi > 0)
            {
                if ((k & lo) != 0) res |= hi;
                hi >>= 1;
                lo <<= 1;
            }
            return res;
        }

        // Copy the real data into a complex array in bit-reversed order
        private static Complex[] BitReverseCopy(double[] data)
        {
            int bits = Log2(data.Length);
            Complex[] c = new Complex[data.Length];
            for (int i = 0; i < data.Length; i++) c[BitReverse(i, bits)] = new Complex(data[i]);
            return c;
        }

        public static Complex[] FFT(double[] data)
        {
            int size = data.Length;
            int log = ComplexFFT.Log2(size);
            Complex[] c = BitReverseCopy(data);
            Complex xp, xq;

            int m, m2, m1;
            Complex wm, w;

            //This is sequential, so it can not be Parallel
            for (m = 0, m2 = 2, m1 = 1; m < log; m++, m2 <<= 1, m1 <<= 1)
            {
                // Stage m combines blocks of m2 = 2^(m+1) entries; wm is the root e^(2πi/m2), and
                // w reaches wm^j for offset j through one multiply per j.
                wm = Complex.Exp(Complex.PI_2_I / m2);

                w = new Complex(1);
                for (int j = 0; j < m1; j++)
                {
                    for (int k = j; k < size; k += m2)
                    {
                        // Butterfly: the upper half-block entry is rotated by w, then added to and
                        // subtracted from its partner m1 places lower.
                        xp = w * c[k + m1];
                        xq = c[k];
                        c[k] = xq + xp;
                        c[k + m1] = xq - xp;
                    }

                    w *= wm;
                }
            }

            return c;
        }
    }
}
