/*
 * Callback contract a source reports to: text, summary and graph data, errors, source lists to
 * display, and start or stop commands.
 */
using System.Collections.Generic;

namespace DynamicGraph
{
    public interface Listener
    {
        void Receive(string text);
        void Receive(SummaryInfo info);
        void Receive(GraphInfo info);
        void GraphErrorHandler(string text);
        void Display(List<SignalSource> sources);
        void Command(ListenerCommand command);
    }
}
