using System;
using System.Linq;

namespace DynamicGraph
{
    /// <summary>
    /// A min/max pair. A new instance starts inverted (min MaxValue, max MinValue) so that the
    /// first Update sets both.
    /// </summary>
    public class Extrema
    {
        public double min;
        public double max;

        public Extrema() { min = double.MaxValue; max = double.MinValue; }
        /// <summary>
        /// The arguments go through Update, so a swapped pair is still stored in order, and
        /// infinite or NaN bounds are dropped.
        /// </summary>
        public Extrema(double min, double max) { this.min = double.MaxValue; this.max = double.MinValue; Update(min); Update(max); }

        public void Update(double d) {
            // updates this extrema if a new value is in range
            if (double.IsInfinity(d) || double.IsNaN(d)) return;
            min = Math.Min(d, min);
            max = Math.Max(d, max);
        }

        public void Update(timestampedDouble d)
        {
            // updates this extrema if a new value is in range
            if (double.IsInfinity(d.data) || double.IsNaN(d.data)) return;
            min = Math.Min(d.data, min);
            max = Math.Max(d.data, max);
        }

        /// <summary>
        /// Merges another range only when both of its ends are finite.
        /// </summary>
        public void Update(Extrema e)
        {
            // combines extremas (e.g. to unify the range of all extremas), ignoring extremas out of range
            if (double.IsInfinity(e.min) || double.IsNaN(e.min) || double.IsInfinity(e.max) || double.IsNaN(e.max)) return;
            min = Math.Min(e.min, min);
            max = Math.Max(e.max, max);
        }

        /// <summary>
        /// Makes the range symmetric around zero, -d to d.
        /// </summary>
        public void Limit(double d)
        {
            // limit this extrema to a given (absolute) limit in both the positive and negative directions, unless infinite or NaNd
            if (double.IsInfinity(d) || double.IsNaN(d)) return;
            max = d;
            min = -d;
        }

        public double Range { get { return max - min; } }
    }
}
