/*
 * One plotted point handed to a Listener: a time and a value.
 */
namespace DynamicGraph
{
    public class GraphInfo
    {
        public double time;
        public double value;
    }
}
