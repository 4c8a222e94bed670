/*
 * Holds a SignalSource and a signal index, both fixed at construction and exposed read-only.
 */
namespace DynamicGraph
{
    public class SignalTreeTag
    {
        SignalSource source;
        int signalIndex;
        public SignalSource Source { get { return source; } }
        public int SignalIndex { get { return signalIndex; } }
        public SignalTreeTag(SignalSource source, int index)
        {
            this.source = source;
            this.signalIndex = index;
        }
    }
}
