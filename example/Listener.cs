using System;
using System.Collections.Generic;
using DynamicGraph;

namespace Example
{
    /// <summary>
    /// Writes what the plotter and the summary report to the console, and opens magnified sources
    /// in a second window.
    /// </summary>
    public class Listener : DynamicGraph.Listener
    {
        public void Receive(string text)
        {
            if (text != "") Console.WriteLine(text);
        }

        public void Receive(SummaryInfo info)
        {
            Console.WriteLine("{0}: {1:0.000}s to {2:0.000}s ({3:0.000}s)", info.name, info.start, info.end, info.duration);
        }

        public void Receive(GraphInfo info)
        {
            Console.WriteLine("{0:0.000}s: {1}", info.time, info.value);
        }

        public void GraphErrorHandler(string text)
        {
            Console.Error.WriteLine(text);
        }

        /// <summary>The magnified sets share a new summary that selects all of them.</summary>
        public void Display(List<SignalSource> sources)
        {
            SummaryControl summary = new SummaryControl();
            foreach (SignalSource source in sources)
                source.Signals.Summary = summary;
            summary.End = 1.0f;
            new GraphWindow(sources, summary, null).Show();
        }

        public void Command(ListenerCommand command)
        {
            Console.WriteLine(command);
        }
    }
}
