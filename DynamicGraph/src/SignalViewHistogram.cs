using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;


namespace DynamicGraph
{
    /// <summary>
    /// Shows a histogram of the accelerometer signals.
    /// </summary>
    public class SignalViewHistogram : SignalView
    {

        private const float INSET_RIGHT = 40;
        private const float INSET_LEFT = 80;
        private const float INSET_BOTTOM = 80;
        private const float INSET_TOP = 40;


        public int HistogramBars
        {
            get { return histogramBars; }
            set { histogramBars = value;
            // Even counts are bumped to the next odd number and anything below 3 becomes 3, so the
            // histogram always has an odd number of bars, at least three. Setting 4 gives 5;
            // setting 0 or 1 gives 3.
            if (histogramBars % 2 == 0) histogramBars++;
            if (histogramBars < 3) histogramBars = 3;
            }
        }

        private int histogramBars = 7;

        /// <summary>
        /// The accelerometer signal data. Only a selected subset at a time, not the entire signal.
        /// </summary>
        private timestampedDouble[] data = null;

        /// <summary>
        /// Construct and return a new SignalViewHistogram
        /// </summary>
        /// <param name="size">Size of the image to be returned</param>
        public SignalViewHistogram(SizeF size)
            : base(size)
        {
            XLabel = "Acceleration (g)";
            YLabel = "Count";
        }

        /// <summary>
        /// The Y field holds the bottom edge of the plot area, not the top, because the graph's
        /// origin sits at the lower-left corner. With a 400x300 image this gives X=80, Y=220,
        /// Width=280, Height=180.
        /// </summary>
        public override Rectangle GetGraphRectangle()
        {
            Rectangle rect = new Rectangle();
            rect.X = (int)(INSET_LEFT);
            rect.Y = (int)(size.Height - INSET_BOTTOM);
            rect.Height = (int)(size.Height - INSET_TOP - INSET_BOTTOM);
            rect.Width = (int)(size.Width - INSET_LEFT - INSET_RIGHT);
            return rect;
        }

        /// <summary>
        /// Refresh the current image
        /// </summary>
        public override void Render(List<SignalSet> sets, bool thumbnail)
        {
            // Set the offsets and grapharea size
            float offsetX = INSET_LEFT;
            float offsetY = size.Height - INSET_BOTTOM;
            float height = size.Height - INSET_TOP - INSET_BOTTOM;
            float width = size.Width - INSET_LEFT - INSET_RIGHT;
            // Thumbnails use smaller fixed margins and skip the axes and labels drawn below.
            if (thumbnail)
            {
                offsetX = 20;
                offsetY = size.Height - 10;
                height = size.Height - 20;
                width = size.Width - 30;
            }
            // Get a drawing canvas from the image
            using Graphics canvas = Graphics.FromImage(image);
            if (Antialiasing) canvas.SmoothingMode = SmoothingMode.AntiAlias;
            // Clear the graph
            canvas.FillRectangle(FillBrush, 0, 0, size.Width, size.Height);
            // Give up if the width and heights are bad
            if (width < 0 || height < 0 || sets == null || sets.Count == 0 || sets[0].Duration < 0.1) return;

            //
            // Find the range of data from all signals
            //
            double Ymax = double.MinValue;
            double Ymin = double.MaxValue;
            // Ymax and Ymin come from every set's MinMax, even for signals that are disabled and
            // never counted.
            foreach (SignalSet set in sets)
            {
                if (set.MinMax.max > Ymax) Ymax = set.MinMax.max;
                if (set.MinMax.min < Ymin) Ymin = set.MinMax.min;
            }
            //
            // Compute the data ranges for each histogram bar
            //
            double binWidth = (Ymax - Ymin) / histogramBars;
            Extrema[] y_ranges = new Extrema[histogramBars];
            y_ranges[0] = new Extrema();
            y_ranges[0].min = Ymin;
            y_ranges[0].max = Ymin + binWidth;
            // Each bin starts where the previous one ends, so the bins are contiguous and share
            // their edges.
            for (int i = 1; i < histogramBars; i++)
            {
                y_ranges[i] = new Extrema();
                y_ranges[i].min = y_ranges[i - 1].max;
                y_ranges[i].max = y_ranges[i - 1].max + binWidth;
            }
            //
            // Compute the histogram data
            //

            // One entry per bin
            List<List<ColumnData>> values = new List<List<ColumnData>>();
            // max_count is the tallest single column across all bins and scales every bar height.
            // max_columns is the most enabled signals counted in one bin and sets how many columns
            // share a bar's width.
            long max_count = 0;
            long max_columns = 0;

            for (int binNo = 0; binNo < histogramBars; binNo++)
            {
                // A List of values -- one for each signal in this bin
                List<ColumnData> signalData = new List<ColumnData>();

                foreach(SignalSet set in sets)
                {
                    foreach (Signal signal in set.Signals)
                    {
                        if (signal.Enabled)
                        {
                            ColumnData cd = new ColumnData();
                            cd.count = 0;
                            cd.brush = signal.LineBrush;

                            // Create a vertical bar corresponding to this signal
                            lock (signal)
                            {
                                // The shared data field is overwritten for each signal inside the
                                // lock. It holds only the samples between the set's summary start
                                // and end.
                                data = signal.SelectedData(set.Summary.Start, set.Summary.End);
                                int min = 0;
                                int max = data.Length - 1;
                                for (int j = min; j <= max; j++)
                                {
                                    double val = data[j].data;
                                    // Each bin holds its lower edge; only the last also holds its upper
                                    // edge, so a value on a shared boundary is counted once.
                                    if (val >= y_ranges[binNo].min && (val < y_ranges[binNo].max || binNo == histogramBars - 1))
                                        cd.count += 1;
                                    if (cd.count > max_count) max_count = cd.count;
                                }
                            }

                            signalData.Add(cd);
                        }

                        // This runs for disabled signals too, but the list only grows for enabled
                        // ones.
                        if (signalData.Count > max_columns) max_columns = signalData.Count;

                    }

                }
                values.Add(signalData);
            }
            //
            // Draw the histograms
            //
            float GAP = 0.01f*width;
            float barWidth = (width / (histogramBars)) - GAP;
            // If no signal is enabled, max_columns is 0 and this division gives infinity. Nothing is
            // drawn in that case, because every bin list is empty.
            float signalWidth = barWidth / (max_columns);
            float pos = offsetX+GAP;
            foreach (List<ColumnData> signalData in values)
            {
                foreach (ColumnData cd in signalData)
                {
                    // When every count is zero, no column is drawn and pos does not advance. Only
                    // the per-bin gap moves the position.
                    if (max_count != 0)
                    {
                        float h = ((float)cd.count) / max_count * height;
                        float y1 = offsetY - h;
                        canvas.FillRectangle(cd.brush, pos, y1, signalWidth, h);
                        pos += signalWidth;
                    }
                }
                pos += GAP;
            }
            //
            // Label the bin ranges on the X axis
            //
            if (!thumbnail)
            {
                // Compute the number of decimals of precision in the bin label
                string cformat = "0.00000";
                if (binWidth > 100) cformat = "0.0";
                else if (binWidth > 10) cformat = "0.00";
                else if (binWidth > 1) cformat = "0.000";
                else if (binWidth > 0.1) cformat = "0.0000";

                string to = "to";
                SizeF toSize = canvas.MeasureString(to, Fonts.Small);

                for (int i = 0; i < histogramBars; i++)
                {
                    string start = y_ranges[i].min.ToString(cformat);
                    SizeF startSize = canvas.MeasureString(start, Fonts.Small);
                    string end = y_ranges[i].max.ToString(cformat);
                    SizeF endSize = canvas.MeasureString(end, Fonts.Small);

                    // This must match the drawing loop's layout, where each bar is preceded by one
                    // GAP. With i=0, barWidth=37.2 and GAP=2.8, the centre is at 18.6 + 2.8 =
                    // 21.4.
                    float center = (i + 0.5f) * barWidth + (i + 1)* GAP;

                    canvas.DrawString(start, Fonts.Small, TextBrush, offsetX + center - startSize.Width / 2f, offsetY + 5);
                    canvas.DrawString(to, Fonts.Small, TextBrush, offsetX + center - toSize.Width / 2f, offsetY + 5 + startSize.Height);
                    canvas.DrawString(end, Fonts.Small, TextBrush, offsetX + center - endSize.Width / 2f, offsetY + 5 + toSize.Height + startSize.Height);

                }
                canvas.DrawLine(AxisPen, offsetX, offsetY, offsetX + width, offsetY);
                canvas.DrawLine(AxisPen, offsetX, offsetY, offsetX, offsetY - height);

                SizeF sz;

                sz = canvas.MeasureString(this.xLabel, Fonts.Label);
                canvas.DrawString(this.xLabel, Fonts.Label, TextBrush, offsetX + width / 2f - sz.Width / 2f, size.Height - sz.Height - 10f);


                sz = canvas.MeasureString(this.title, Fonts.Label);
                canvas.DrawString(title, Fonts.Label, TextBrush, (size.Width - sz.Width) / 2, 5f);

                string ylabel = this.yLabel;
                sz = canvas.MeasureString(ylabel, Fonts.Label);
                // The origin moves near the left edge and down by half the text length, so the Y
                // label, once rotated 270 degrees, is centred on the axis height.
                canvas.TranslateTransform(30, offsetY - height/2f + sz.Width/2);
                canvas.RotateTransform(270);
                canvas.DrawString(ylabel, Fonts.Label, TextBrush, 0f, 0f);
                // Rotating by zero leaves the transform unchanged; the translate and the
                // 270-degree turn stay in effect on this canvas.
                canvas.RotateTransform(0f);

            }
        }
     

        /// <summary>
        /// Return the current cursor mouse coordinates expressed in 'real' units, as a string.
        /// </summary>
        public override string  SetMousePosition(float mouse_x, float mouse_y)
        {
            return "";
        }

  
    }

}
