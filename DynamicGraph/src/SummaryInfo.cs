/*
 * Summary data for Listener.Receive: name, duration, start and end.
 */
namespace DynamicGraph
{
    public class SummaryInfo
    {
        public string name;
        public double duration;
        public double start;
        public double end;
    }
}
