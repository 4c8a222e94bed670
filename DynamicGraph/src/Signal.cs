using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DynamicGraph
{
    /// <summary>
    /// One sampled signal: the samples as acquired, the same samples through its filters (RawData,
    /// which the views draw), and the pen and brushes it is drawn with. Views lock the object while
    /// they read it, and the methods that change the data lock it too.
    /// </summary>
    public class Signal
    {
        private string name;
        private double originalHertz;       // acquisition rate
        private double hertz;               // rate after the filters
        private Color color;
        private bool enabled;
        private bool monitoring = false;
        private List<timestampedDouble> unfilteredData = new List<timestampedDouble>();
        private List<timestampedDouble> rawData = new List<timestampedDouble>();
        private List<Filter> filters = new List<Filter>();
        private Extrema minmax = new Extrema();
        private long duration = 0;                  // in ticks, 10,000,000 a second
        private timestampedDouble[] fft = null;     // cached spectrum, cleared by ResetFFT
        private DashStyle lineStyle = DashStyle.Solid;
        private HatchStyle barStyle = HatchStyle.Plaid;
        private float dataPenWidth = 1.0f;
        private Pen graphPen;
        private Brush lineBrush;
        private Brush textBrush;

        public Signal(string name, double hertz, Color color, bool enabled)
        {
            this.name = name;
            this.originalHertz = hertz;
            this.hertz = hertz;
            this.enabled = enabled;
            Color = color;
        }

        public string Name { get { return name; } }
        /// <summary>
        /// The name followed by each filter's suffix, e.g. "Accel X (LP 50 Hz)".
        /// </summary>
        public string DetailedName
        {
            get
            {
                string s = name;
                foreach (Filter f in filters)
                    s += f.Suffix;
                return s;
            }
        }
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        public bool Monitoring { get { return monitoring; } set { monitoring = value; } }
        public double Hertz { get { return hertz; } }
        public double OriginalHertz { get { return originalHertz; } }
        /// <summary>
        /// The samples after the filters times their period: 1,000 samples at 100 Hz last
        /// 100,000,000 ticks.
        /// </summary>
        public long Duration { get { return duration; } }
        public int DataLength { get { return rawData.Count; } }
        public List<timestampedDouble> RawData { get { return rawData; } }
        /// <summary>
        /// Range of the finite values in RawData.
        /// </summary>
        public Extrema MinMax { get { return minmax; } }

        public Color Color { get { return color; } set { color = value; UpdateDrawing(); } }
        public DashStyle LineStyle { get { return lineStyle; } set { lineStyle = value; UpdateDrawing(); } }
        public HatchStyle BarStyle { get { return barStyle; } set { barStyle = value; UpdateDrawing(); } }
        public float DataPenWidth { get { return dataPenWidth; } }
        public Pen GraphPen { get { return graphPen; } }
        public Brush LineBrush { get { return lineBrush; } }
        public Brush TextBrush { get { return textBrush; } }

        public bool AllowFilters { get { return true; } }
        public bool Filtered { get { return filters.Count > 0; } }
        /// <summary>
        /// The filters run in list order, and the last one's TargetHertz becomes Hertz. Setting
        /// them derives RawData again from the samples as acquired.
        /// </summary>
        public List<Filter> Filters
        {
            get { return filters; }
            set
            {
                lock (this)
                {
                    List<timestampedDouble> data = unfilteredData;
                    filters = value;
                    hertz = originalHertz;
                    foreach (Filter f in filters)
                        hertz = f.TargetHertz;
                    Clear();
                    Append(data);
                }
            }
        }

        /// <summary>
        /// Plaid is drawn as a solid fill, as SignalProperties shows it.
        /// </summary>
        private void UpdateDrawing()
        {
            graphPen = new Pen(color, dataPenWidth);
            graphPen.DashStyle = lineStyle;
            if (barStyle == HatchStyle.Plaid)
                lineBrush = new SolidBrush(color);
            else
                lineBrush = new HatchBrush(barStyle, color, Color.Transparent);
            textBrush = new SolidBrush(color);
        }

        /// <summary>
        /// Copies the samples between two fractions of the list's length, each clamped to 0..1.
        /// With 1,000 samples, 0.2 to 0.5 gives samples 200 to 499.
        /// </summary>
        private static timestampedDouble[] Window(List<timestampedDouble> data, float start, float end)
        {
            int first = (int)(Math.Min(Math.Max(start, 0f), 1f) * data.Count);
            int last = (int)(Math.Min(Math.Max(end, 0f), 1f) * data.Count);
            return data.GetRange(first, last - first).ToArray();
        }

        public timestampedDouble[] SelectedData(float start, float end)
        {
            return Window(rawData, start, end);
        }

        /// <summary>
        /// One-sided magnitude spectrum of the selected samples, one element per bin from 0 up to
        /// Hertz / 2. It is kept until ResetFFT, whatever start and end are asked for next.
        /// </summary>
        public timestampedDouble[] FFT(float start, float end)
        {
            if (fft == null)
            {
                timestampedDouble[] selected = SelectedData(start, end);
                double[] values = new double[selected.Length];
                for (int i = 0; i < selected.Length; i++)
                    values[i] = selected[i].data;
                double[] magnitudes = SpectralAnalysis.RealFFT.FFT(values);
                fft = new timestampedDouble[magnitudes.Length];
                for (int i = 0; i < magnitudes.Length; i++)
                    fft[i] = new timestampedDouble(0, magnitudes[i]);
            }
            return fft;
        }

        public void ResetFFT()
        {
            fft = null;
        }

        public void Clear()
        {
            lock (this)
            {
                unfilteredData = new List<timestampedDouble>();
                rawData = new List<timestampedDouble>();
                minmax = new Extrema();
                duration = 0;
                fft = null;
            }
        }

        /// <summary>
        /// Adds samples as acquired; they go through the filters into RawData.
        /// </summary>
        public void Append(List<timestampedDouble> samples)
        {
            lock (this)
            {
                unfilteredData.AddRange(samples);
                List<timestampedDouble> data = samples;
                foreach (Filter f in filters)
                    data = f.Apply(data);
                rawData.AddRange(data);
                foreach (timestampedDouble d in data)
                    minmax.Update(d);
                duration = (long)(rawData.Count * TimeSpan.TicksPerSecond / hertz);
            }
        }

        /// <summary>
        /// A new signal with this one's name, colour, styles, rates, filters and Enabled, holding
        /// only the samples between the two fractions of its length.
        /// </summary>
        public Signal Subset(float start, float end)
        {
            Signal signal = new Signal(name, originalHertz, color, enabled);
            signal.LineStyle = lineStyle;
            signal.BarStyle = barStyle;
            signal.filters = new List<Filter>(filters);
            signal.hertz = hertz;
            signal.unfilteredData = new List<timestampedDouble>(Window(unfilteredData, start, end));
            signal.rawData = new List<timestampedDouble>(SelectedData(start, end));
            foreach (timestampedDouble d in signal.rawData)
                signal.minmax.Update(d);
            signal.duration = (long)(signal.rawData.Count * TimeSpan.TicksPerSecond / hertz);
            return signal;
        }

        /// <summary>
        /// As Subset(start, end), with values outside yLow..yHigh replaced by NaN, which the views
        /// skip.
        /// </summary>
        public Signal Subset(float xStart, float xEnd, double yLow, double yHigh)
        {
            Signal signal = Subset(xStart, xEnd);
            signal.minmax = new Extrema();
            for (int i = 0; i < signal.rawData.Count; i++)
            {
                timestampedDouble d = signal.rawData[i];
                if (d.data < yLow || d.data > yHigh)
                    signal.rawData[i] = new timestampedDouble(d.timeStamp, double.NaN);
                else
                    signal.minmax.Update(d);
            }
            return signal;
        }

        /// <summary>
        /// Opens SignalProperties for this signal; false when it was cancelled.
        /// </summary>
        public bool ShowDialog()
        {
            SignalProperties properties = new SignalProperties(this);
            properties.ShowDialog();
            return !properties.Cancelled;
        }
    }
}
