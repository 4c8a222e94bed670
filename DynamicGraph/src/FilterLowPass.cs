using System;
using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// Low-pass filter with a Hamming-windowed sinc FIR, decimating from the original rate to the
    /// target rate. The filter history and the decimation phase carry over from one Apply to the
    /// next, so samples appended in pieces are filtered as one stream.
    /// </summary>
    public class FilterLowPass : Filter
    {
        private double cutoffHertz;
        private double targetHertz;
        private SpectralAnalysis.FIRFilter fir;
        private double step;            // input samples per kept sample, e.g. 2000 Hz to 250 Hz is 8
        private double next = 0;        // input position of the next kept sample
        private long position = 0;      // input samples seen so far

        /// <summary>
        /// The filter has 4 * originalHertz / cutoffHertz + 1 taps, so its transition band is
        /// about 0.8 times the cutoff wide: 50 Hz at 2000 Hz gives 161 taps.
        /// </summary>
        public FilterLowPass(double cutoffHertz, double originalHertz, double targetHertz)
        {
            this.cutoffHertz = cutoffHertz;
            this.targetHertz = targetHertz;
            step = originalHertz / targetHertz;

            int half = 2 * (int)Math.Round(originalHertz / cutoffHertz);
            double fc = cutoffHertz / originalHertz;        // cycles per sample
            double[] taps = new double[2 * half + 1];
            double sum = 0;
            for (int i = -half; i <= half; i++)
            {
                double sinc = (i == 0) ? 2 * fc : Math.Sin(2 * Math.PI * fc * i) / (Math.PI * i);
                taps[i + half] = sinc * (0.54 + 0.46 * Math.Cos(Math.PI * i / half));
                sum += taps[i + half];
            }
            // unity gain at zero frequency
            for (int i = 0; i < taps.Length; i++)
                taps[i] /= sum;
            fir = new SpectralAnalysis.FIRFilter(taps);
        }

        public double CutoffHertz { get { return cutoffHertz; } }
        public double TargetHertz { get { return targetHertz; } }
        public string Suffix { get { return " (LP " + cutoffHertz + " Hz)"; } }

        /// <summary>
        /// Every sample goes through the FIR; a sample is kept each time the input position reaches
        /// the next multiple of step, with its own time stamp.
        /// </summary>
        public List<timestampedDouble> Apply(List<timestampedDouble> signal)
        {
            List<timestampedDouble> result = new List<timestampedDouble>();
            foreach (timestampedDouble d in signal)
            {
                double value = fir.Filter(d.data);
                if (position >= next)
                {
                    result.Add(new timestampedDouble(d.timeStamp, value));
                    next += step;
                }
                position++;
            }
            return result;
        }
    }
}
