using System;
using System.Drawing;
using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// Class to hold a collection of signals
    /// </summary>
    public class SignalSet
    {
        protected List<Signal> signals;     // storage for sharing signals between signal sources
        protected string name;              // collection name
        protected Extrema minmax;           // minumum and maximum carried by signals in this object
        public List<Signal> Signals { get { return signals; } }
        public bool Monitoring { get { return monitoring; } set { monitoring = value; } }
        /// <summary>
        /// Non-positive values fall back to 60 seconds, so 0 or -5 both store 60.0.
        /// </summary>
        public double MonitorDuration
        {
            get { return monitorDuration; }
            set
            {
                if (value > 0)
                    monitorDuration = value;
                else
                    monitorDuration = 60.0;
            }
        }
        public double RecordingLimit { get { return recordingLimit; } set { recordingLimit = value; } }
        private bool monitoring = false;
        private double monitorDuration = 60.0;
        private double recordingLimit = 0.0;
        public string Name { get { return name; } set { name = value; } }
        /// <summary>
        /// StartTime and Duration are DateTime ticks, 10,000,000 per second. The shown length is
        /// truncated to whole seconds: a Duration of 125,000,000 ticks is 12.5 s and shows as
        /// "00:00:12". While Collecting, "(recording)" replaces the length.
        /// </summary>
        public string DetailedName
        {
            get
            {
                DateTime t = new DateTime(StartTime);
                double ds = (double)Duration / TimeSpan.TicksPerSecond;
                TimeSpan ts = new TimeSpan(0, 0, (int)ds);
                if (Collecting)
                    return name + " " + t.ToShortDateString() + " " + t.ToLongTimeString() + " (recording)";
                else
                    return name + " " + t.ToShortDateString() + " " + t.ToLongTimeString() + " (" + ts.ToString() + ")";
            }
        }
        public Extrema MinMax { get { return minmax; } }
        /// <summary>
        /// When RangeCapped is set, both bounds come from RangeCap rather than from MinMax.
        /// </summary>
        public double YMin { get { if (RangeCapped) return -RangeCap; else return minmax.min; } }
        public double YMax { get { if (RangeCapped) return RangeCap; else return minmax.max; } }
        protected long startTime = System.DateTime.Now.Ticks;         // first timestamp (in DateTime.Ticks) in signals
        public long StartTime { get { return startTime; } set { startTime = value; } }
        protected bool rangeCapped = false;                       // limit the extent of plotting vertically
        public bool RangeCapped { get { return rangeCapped; } set { rangeCapped = value; } }
        protected double rangeCap = 1.0;                        // magnitude of cap on YMin/YMax
        /// <summary>
        /// Only the magnitude is kept, so -2 is stored as 2.
        /// </summary>
        public double RangeCap { get { return rangeCap; } set { rangeCap = Math.Abs(value); } }
        protected long duration = 0;                      // set to maximum signal duration in ticks
        public long Duration { get { return duration; } }
        /// <summary>
        /// For example, 30,000,000 ticks gives 3.0 seconds.
        /// </summary>
        public double DurationInSeconds { get { return (double)duration / TimeSpan.TicksPerSecond; } }
        protected SummaryControl summary = null;          // view widget controlling data selection
        /// <summary>
        /// The signal count picks the channel pair: with fewer than six signals, signals 0 and 1
        /// are used; with six or more, signals 4 and 5. InclinationPens does not catch errors, so
        /// it needs at least two signals; with fewer, the list indexer throws.
        /// </summary>
        public bool InclinationIsForce { get { return (signals.Count < 6); } }
        public Pen[] InclinationPens { get {
                Pen[] ps = new Pen[2];
                if (signals.Count < 6) 
                {
                    ps[0] = signals[0].GraphPen;
                    ps[1] = signals[1].GraphPen; 
                }
                else
                {
                    ps[0] = signals[4].GraphPen;
                    ps[1] = signals[5].GraphPen;

                }
                return ps; 
            } }

        /// <summary>
        /// Averages the selected window of the chosen pair of signals. Both signals stay locked
        /// while their selected data is read and summed. Any exception, including a null Summary,
        /// yields {0, 0} rather than propagating to the renderer.
        /// </summary>
        public double[] InstantaneousInclination { get {
                double[] incl = new double[2];
                Signal sig0;
                Signal sig1;
                timestampedDouble[] value0;
                timestampedDouble[] value1;
                try
                {
                    if (signals.Count < 6)
                    {
                        sig0 = signals[0];
                        sig1 = signals[1];
                        lock (sig0)
                        lock (sig1)
                        {
                            value0 = sig0.SelectedData(Summary.Start, Summary.End);
                            value1 = sig1.SelectedData(Summary.Start, Summary.End);
                            // The indices come from the selection fractions. With 1000 samples,
                            // Start 0.2 and End 0.5, they are 200 and 500. The next step narrows
                            // the window to the last 100 samples, 400 to 500.
                            int firstIndex = (int)(value0.Length * summary.Start);
                            int lastIndex = (int)(value1.Length * summary.End);
                            // Equal indices mean an empty window, and both readings stay 0.
                            if (firstIndex != lastIndex)
                            {
                                if ((lastIndex - firstIndex) > 100) firstIndex = lastIndex - 100;
                                if (firstIndex < 0) firstIndex = 0;
                                for (int i = firstIndex; i < lastIndex; i++)
                                {
                                    incl[0] += value0[i].data;
                                    incl[1] += value1[i].data;
                                }
                                incl[0] /= lastIndex - firstIndex;
                                incl[1] /= lastIndex - firstIndex;
                            }
                        }
                    }
                    else
                    {
                        sig0 = signals[4];
                        sig1 = signals[5];
                        lock (sig0)
                        lock (sig1)
                        {
                            value0 = sig0.SelectedData(Summary.Start, Summary.End);
                            value1 = sig1.SelectedData(Summary.Start, Summary.End);
                            // An empty selection leaves both readings at 0.
                            if (value0.Length > 0)
                            {
                                int firstIndex = (int)(value0.Length * summary.Start);
                                int lastIndex = (int)(value0.Length * summary.End);
                                int sumCount = lastIndex - firstIndex;
                                if (sumCount == 0) return incl;     // equal indices: both readings stay 0
                                incl[0] = 0.0;
                                incl[1] = 0.0;
                                for (int i = firstIndex; i < lastIndex; i++)
                                {
                                    incl[0] += value0[i].data;
                                    incl[1] += value1[i].data;
                                }
                                incl[0] /= sumCount;
                                incl[1] /= sumCount;
                            }
                        }
                    }
                }
                catch
                {
                    // Out-of-range indices and missing data end up here, so the gauges read zero
                    // rather than fail.
                    incl[0] = 0.0;
                    incl[1] = 0.0;
                }
                return incl; }  }
        /// <summary>
        /// Clears the cached spectrum on every signal. It runs whenever a new Summary widget is
        /// attached.
        /// </summary>
        public void ResetFFTs()
        {
            foreach (Signal signal in signals)
                signal.ResetFFT();
        }
        /// <summary>
        /// The value must not be null. The setter registers this set in the widget's SignalSets
        /// list and creates the list if it is null. Assigning the same widget again adds this set a
        /// second time.
        /// </summary>
        public SummaryControl Summary { get { return summary; } set 
            { 
                summary = value;
                // set a slave pointer from the set back to the widget to support dropping the set in a magnified view
                List<SignalSet> sets = summary.SignalSets;
                if (sets == null)
                    sets = new List<SignalSet>();
                sets.Add(this);
                summary.SignalSets = sets; 
                summary.Invalidate();       // force a repaint that might change the display mode of the summary control
                ResetFFTs();               // update any cached spectra
            }
        }
        protected bool collecting = false;                // collecting new data?
        public bool Collecting { get { return collecting; } set { collecting = value; } }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">collection name</param>
        public SignalSet(string name)
        {
            this.name = name;
            signals = new List<Signal>();
            minmax = new Extrema();
        }
        /// <summary>
        /// Signal objects stay in the list. Their data, the extrema and the duration are reset, and
        /// StartTime restarts at the current clock.
        /// </summary>
        public void Clear()
        {
            foreach (Signal signal in signals)
                signal.Clear();
            minmax = new Extrema();
            duration = 0;
            StartTime = DateTime.Now.Ticks;           
        }
        /// <summary>
        /// Return a copy of this set that only includes the range of data currently selected by the summary.
        /// </summary>
        /// <returns>Extracted SignalSet</returns>
        public virtual SignalSet GetSelectedSubset()
        {
            SignalSet set = new SignalSet(Name);
            set.Monitoring = monitoring;
            set.RangeCap = rangeCap;
            set.RangeCapped = rangeCapped;
            set.StartTime = startTime + (long)(duration * summary.Start);
            foreach (Signal signal in signals)
                set.AddSignal(signal.Subset(summary.Start, summary.End));
            return set;
        }
        /// <summary>
        /// Return a copy of signals in the current time window (used for magnification)
        /// </summary>
        /// <param name="xStart">display percentage of start of window</param>
        /// <param name="xEnd">display percentage of end of window</param>
        /// <param name="yStart">display percentage of top of window</param>
        /// <param name="yEnd">display percentage of bottom of window</param>
        /// <returns></returns>
        public virtual SignalSet GetMagnifiedSet(double xStart, double xEnd, double yStart, double yEnd)
        {
            SignalSet set = new SignalSet(Name);
            set.Monitoring = monitoring;
            xStart = summary.Start + xStart * summary.Length;
            xEnd = summary.Start + xEnd * summary.Length;
            double yLow = yStart * minmax.Range + minmax.min;
            double yHigh = yEnd * minmax.Range + minmax.min;
            set.RangeCapped = false;
            set.StartTime = startTime + (long)((float)(duration) * xStart);
            foreach (Signal signal in signals)
                set.AddSignal(signal.Subset((float)xStart, (float)xEnd, yLow, yHigh));
            return set;
        }

        /// <summary>
        /// Finish building a SignalSet by supplying a set of signals
        /// </summary>
        /// <param name="signal"></param>
        public virtual void AddSignal(Signal signal)
        {
            signals.Add(signal);
            if (signal.Enabled) // only use enabled signal for computing minima, maxima, and durations
            {
                // compute minimum and maximum signal value
                foreach (timestampedDouble item in signal.RawData)
                    minmax.Update(item);
                if (signal.Duration > duration)
                    duration = signal.Duration;     // find largest duration among signals
            }
        }
        /// <summary>
        /// Add a list of signals
        /// </summary>
        /// <param name="signals">signals to add</param>
        public void AddSignals(List<Signal> signals)
        {
            foreach (Signal signal in signals)
                AddSignal(signal);
        }
    }
}
