using System;
using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// An extension of the base SignalSet class to support ongoing data collection from a signal source
    /// </summary>
    public class ActiveSignalSet : SignalSet
    {
        /// <summary>
        /// Parallel to signals: queue i belongs to signals[i], and AppendSignals relies on that
        /// pairing.
        /// </summary>
        private List<SlidingArray> fftQueues = null;              // sliding windows for auto-updating FFT
        public List<SlidingArray> FFTQueues { get { return fftQueues; } set { fftQueues = value; } }
        private List<int> maxQueueLength = null;  // maximum FFT length allowed by selecting 
        public List<int> MaxQueueLength { get { return maxQueueLength; } }
        private int fftMaxWindowSize = 2048;      // maximum FFT length allowed to compute
        public int FFTMaxWindowSize { get { return fftMaxWindowSize; } set { fftMaxWindowSize = Math.Abs(value); } }
        private bool monitoring = false;        // data is monitored
        /// <summary>
        /// This property hides SignalSet.Monitoring, so code holding a SignalSet reference uses the
        /// base field instead. A change reaches every signal only when the value actually differs,
        /// and it is made under thisLock.
        /// </summary>
        public bool Monitoring
        {
            get { return monitoring; }
            set
            {
                if (monitoring != value)
                {
                    lock (thisLock)
                    {
                        monitoring = value;
                        foreach (Signal s in this.signals)
                            s.Monitoring = monitoring;
                    }
                }
            }
        }
        object thisLock = new object();     // used to control access to the object so that data monitoring can be turned on/off/on in succession;


        /// <summary>
        /// Constructor for an active signal set
        /// </summary>
        /// <param name="name">collection name</param>
        public ActiveSignalSet(string name)
            : base(name)
        {
            fftQueues = new List<SlidingArray>();
            maxQueueLength = new List<int>();
        }
        /// <summary>
        /// Every queue gets FFTMaxWindowSize slots, 2048 by default, whatever the rate.
        /// </summary>
        private int ComputeMaxQueue(double hertz)
        {
            return fftMaxWindowSize;
        }
        /// <summary>
        /// Extrema come from signal.MinMax instead of a scan of the raw data, and the range cap is
        /// applied after each update. A queue is created even for disabled signals, which keeps
        /// queue indices aligned with signal indices.
        /// </summary>
        public override void AddSignal(Signal signal)
        {
            signals.Add(signal);
            if (signal.Enabled)     // only use enabled signal for computing minima, maxima, and durations
            {
                minmax.Update(signal.MinMax);
                if (signal.Duration > duration)
                    duration = signal.Duration;     // find largest duration among signals
            }
            // cap the range of the data if requested
            if (rangeCapped)
                minmax.Limit(rangeCap);
            // The index is captured before Add, so it names the queue created just below.
            int index = fftQueues.Count;
            int queueLength = ComputeMaxQueue(signal.Hertz);    // maximum supportable FFT
            fftQueues.Add(new SlidingArray(queueLength));       // add a new queue for sliding window of raw data
            maxQueueLength.Add(queueLength);
            lock (fftQueues[index])
            {
                // With a Summary attached, the new window starts out holding the tail of the
                // current selection.
                if (Summary != null)
                {
                    timestampedDouble[] data = signal.SelectedData(Summary.Start, Summary.End);
                    if (data != null)
                        fftQueues[index].Add(data);
                }
            }
        }
        /// <summary>
        /// added_signals must match signals in count and order. On a count mismatch, nothing is
        /// appended and false is returned. Each signal's append and its window update happen under
        /// the same queue lock.
        /// </summary>
        public bool AppendSignals(List<List<timestampedDouble>> added_signals)
        {
            bool countsMatch = signals.Count == added_signals.Count;
            if (countsMatch)
            {
                int i = 0;
                
                foreach (Signal signal in signals)
                {
                    lock (fftQueues[i])
                    {
                        signal.Append(added_signals[i]);
                        if (signal.Enabled)     // only use enabled signal for computing minima, maxima, and durations
                        {
                            minmax.Update(signal.MinMax);
                            if (signal.Duration > duration)
                                duration = signal.Duration;     // find largest duration among signals
                        }
                        // for active signals, update the sliding window of data as well
                        fftQueues[i].Add(added_signals[i].ToArray());
                    }
                    i++;
                }
                // cap the range of the data if requested
                if (rangeCapped)
                    minmax.Limit(rangeCap);
            }
            return countsMatch;
        }
        /// <summary>
        /// Return a copy of signal set that only includes the range of data currently selected by the summary.
        /// </summary>
        /// <returns>Truncated signal set</returns>
        public override SignalSet GetSelectedSubset()
        {
            ActiveSignalSet set = new ActiveSignalSet(Name);
            set.RangeCap = rangeCap;
            set.RangeCapped = rangeCapped;
            set.StartTime = startTime + (long)(duration * summary.Start);
            set.fftMaxWindowSize = this.fftMaxWindowSize;
            foreach (Signal signal in signals)
                set.AddSignal(signal.Subset(summary.Start, summary.End));
            return set;
        }
        public override SignalSet GetMagnifiedSet(double xStart, double xEnd, double yStart, double yEnd)
        {
            ActiveSignalSet set = new ActiveSignalSet(Name);
            xStart = summary.Start + xStart * summary.Length;
            xEnd = summary.Start + xEnd * summary.Length;
            double yLow = yStart * this.MinMax.Range + this.MinMax.min;
            double yHigh = yEnd * this.MinMax.Range + this.MinMax.min;
            set.RangeCapped = false;
            set.StartTime = startTime + (long)((float)(duration) * xStart);
            // Must come before AddSignal so the new queues get this window size rather than the
            // default.
            set.fftMaxWindowSize = this.fftMaxWindowSize;
            foreach (Signal signal in signals)
                set.AddSignal(signal.Subset((float)xStart, (float)xEnd, yLow, yHigh));
            return set;
        }
    }
}
