using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// A named group of signals shown under one heading in the legend.
    /// </summary>
    public class LegendSignalCategory
    {
        private string name;
        private List<Signal> signals = new List<Signal>();

        public LegendSignalCategory(string name)
        {
            this.name = name;
        }

        public string Name { get { return name; } }
        public List<Signal> Signals { get { return signals; } }
    }
}
