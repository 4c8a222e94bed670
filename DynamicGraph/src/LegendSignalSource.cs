/*
 * Pairs a signal source with a list of legend categories. The constructor replaces the default
 * StaticSignalSource field with the given source. Categories returns the list itself, so changes
 * callers make to it are kept here.
 */
using System.Collections.Generic;

namespace DynamicGraph
{
    public class LegendSignalSource
    {
        private List<LegendSignalCategory> categories = new List<LegendSignalCategory>();
        private SignalSource source = new StaticSignalSource();

        //*********************************
        //************CONSTRUCTOR**********
        //*********************************
        public LegendSignalSource(SignalSource source)
        {
            this.source = source;
        }

        public List<LegendSignalCategory> Categories { get { return categories; } }

        public SignalSource GetSource()
        {
            return source;
        }
    }
}
