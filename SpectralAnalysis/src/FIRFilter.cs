using System;
using System.Collections.Generic;
using System.Text;

namespace SpectralAnalysis
{
    /// <summary>
    /// Direct-form FIR filter keeping the last Size inputs in a circular buffer.
    /// </summary>
    public class FIRFilter
    {
        /// <summary>
        /// Coefficients is stored twice in a row so a window starting at any offset can be read
        /// without wrapping the index.
        /// </summary>
        private double[] Coefficients = new double[0];
        private double[] Samples = new double[0];
        private int Offset = 0;
        private int Size = 0;

        public FIRFilter()
        {

        }

        /// <summary>
        /// Initialiaze a FIR filter with coefficients
        /// </summary>
        /// <param name="coefficients"></param>
        public FIRFilter(double[] coefficients)
        {
            SetCoefficients(coefficients);
        }

        /// <summary>
        /// Initialiaze a FIR filter with coefficients
        /// </summary>
        /// <param name="coefficients"></param>
        public FIRFilter(List<double> coefficients)
        {
            SetCoefficients(coefficients);
        }

        /// <summary>
        /// Set the FIR filter's coefficients
        /// </summary>
        /// <param name="coefficients"></param>
        public void SetCoefficients(double[] coefficients)
        {
            List<double> list = new List<double>(coefficients);
            SetCoefficients(list);
        }

        /// <summary>
        /// Set the FIR filter's coefficients
        /// </summary>
        /// <param name="coefficients"></param>
        public void SetCoefficients(List<double> coefficients)
        {
            Size = coefficients.Count;
            Offset = 0;
            // Size 3 with [a, b, c] stores [a, b, c, a, b, c].
            Coefficients = new double[Size * 2];
            for (int i = 0; i < Size; i++)
            {
                Coefficients[i] = Coefficients[Size + i] = coefficients[i];
            }

            // Replacing the history buffer also clears it, so changing coefficients restarts the
            // filter.
            Samples = new double[Size];
        }

        /// <summary>
        /// Reset the history samples (not the filter coefficients!)
        /// </summary>
        public void Reset()
        {
            // Offset is left as is; with all samples zero its position does not change the output.
            for (int i = 0; i < Samples.Length; i++)
            {
                Samples[i] = 0d;
            }
        }

        /// <summary>
        /// Filter a single sample with FIR filter
        /// </summary>
        /// <param name="Sample">Sample value to filter</param>
        /// <returns>Filtered sample</returns>
        public double Filter(double Sample)
        {
            // Moves the write position back one slot, wrapping from 0 to Size - 1, so the newest
            // sample is always at Offset.
            Offset = (Offset != 0) ? Offset - 1 : Size - 1;
            Samples[Offset] = Sample;
            double Ret = 0.0F;

            // Starting the coefficient index at Size - Offset pairs the newest sample with the
            // first coefficient, the next older with the second, and so on.
            for (int i = 0, j = Size - Offset; i < Size; i++, j++)
            {
                Ret += Samples[i] * Coefficients[j];
            }

            return Ret;
        }

        /// <summary>
        /// Filter an array of samples with FIR filter
        /// </summary>
        /// <param name="samples">Array of sample values to filter</param>
        /// <returns>Array of filtered samples</returns>
        public double[] Filter(double[] samples)
        {
            double[] ret = new double[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                // Uses and advances the same history, so consecutive calls continue one stream.
                ret[i] = Filter(samples[i]);
            }

            return ret;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Size = {0}\n", Size);
            // Reports the doubled internal array, which is twice the tap count.
            sb.AppendFormat("Coefficients: {0}\n", Coefficients.Length);
            int i = 0;
            foreach (double coeff in Coefficients)
            {
                sb.AppendFormat("{0} = {1}\n", i++, coeff);
            }

            return sb.ToString();
        }
    }
}
