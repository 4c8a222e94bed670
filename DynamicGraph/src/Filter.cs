using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// A filter applied to a signal, with its cutoff and the rate of its output.
    /// </summary>
    public interface Filter
    {
        double CutoffHertz { get; }
        double TargetHertz { get; } // needs to be good for a non-biased decimation algorithm
        string Suffix { get; }
        /// <summary>
        /// Returns the filtered samples as a list.
        /// </summary>
        List<timestampedDouble> Apply(List<timestampedDouble> signal);
    }
}
