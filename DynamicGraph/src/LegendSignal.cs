/*
 * Wraps one Signal, given at construction and read only through Target.
 */
namespace DynamicGraph
{
    public class LegendSignal
    {
        private Signal signal;

        public Signal Target
        {
            get { return this.signal; }
        }

        public LegendSignal(Signal signal)
        {
            this.signal = signal;
        }
    }
}
