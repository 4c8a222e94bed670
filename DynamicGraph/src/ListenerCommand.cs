/*
 * Commands that Listener.Command receives: start or stop.
 */
namespace DynamicGraph
{
    public enum ListenerCommand
    {
        Start,
        Stop,
    }
}
