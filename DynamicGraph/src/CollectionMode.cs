/*
 * Two ways a source collects: Monitor, the zero default, or Record.
 */
namespace DynamicGraph
{
    public enum CollectionMode
    {
        Monitor = 0,
        Record,
    }
}
