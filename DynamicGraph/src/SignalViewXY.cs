/*
 * Draws time-domain curves of every enabled signal into the view's image, over the selected part
 * of each set. Render fixes one y range for all curves, then takes the x axis in seconds from the
 * first set, which also decides the 5-second minimum span, the tick offsets and linking. Each
 * signal is reduced to whole-pixel points, skipping repeats, and drawn inside a clip rectangle.
 * Render keeps the sets it drew; SetMousePosition reads them to report values at the cursor and
 * stores the cursor position, which the next Render draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// Displays a graph in an image object, which can be resized.
    /// </summary>
    public class SignalViewXY : SignalView
    {
        /// <summary>
        /// Full-size margins in pixels; Render uses smaller ones for thumbnails, while
        /// SetMousePosition always uses these.
        /// </summary>
        private const float INSET_LEFT = 80.0f;
        private const float INSET_BOTTOM = 60.0f;
        private const float INSET_TOP = 40.0f;
        private const float INSET_RIGHT = 40.0f;

        /// <summary>
        /// Pixel x of the cursor line; 0 means no cursor, and SetMousePosition sets it to 0 when
        /// the mouse is outside the plot.
        /// </summary>
        private float cursor_x = 0;
        /// <summary>
        /// Sets from the last Render; SetMousePosition reads sets[0], so it needs a prior Render
        /// with at least one set.
        /// </summary>
        private List<SignalSet> sets = new List<SignalSet>();
        private bool useDynamicScaling = false;
        private bool limitYAxisRange = false;
        /// <summary>
        /// Fixed y bounds used in place of the data range when LimitYAxisRange is set; the default
        /// spans 0 to 1.
        /// </summary>
        Extrema yAxisRange = new Extrema(0, 1);
        
        public SignalViewXY(SizeF size)
            : base(size)
        {
            xLabel = "Time (seconds)";
            yLabel = "Acceleration (g)";
        }

        public bool UseDynamicScaling
        {
            get { return useDynamicScaling; }
            set { useDynamicScaling = value; }
        }

        public bool LimitYAxisRange
        {
            get { return limitYAxisRange; }
            set { limitYAxisRange = value; }
        }

        public Extrema YAxisRange
        {
            get { return yAxisRange; }
            set { yAxisRange = value; }
        }

        /// <summary>
        /// Y holds the bottom edge of the plot area rather than its top.
        /// </summary>
        public override Rectangle GetGraphRectangle()
        {
            return new Rectangle()
            {
                X = (int)INSET_LEFT,
                Y = (int)(size.Height - INSET_BOTTOM),
                Height = (int)(size.Height - INSET_TOP - INSET_BOTTOM),
                Width = (int)(size.Width - INSET_LEFT - INSET_RIGHT),
            };
        }

        public override void Render(List<SignalSet> sets, bool thumbnail)
        {
            // Stored before any early return, so the cursor readout uses the sets most recently
            // passed in.
            this.sets = sets;

            float inset_left = INSET_LEFT;
            float inset_bottom = this.size.Height - INSET_BOTTOM;
            float view_height = this.size.Height - INSET_TOP - INSET_BOTTOM;
            float view_width = this.size.Width - INSET_LEFT - INSET_RIGHT;
            
            // Thumbnails use tighter margins, 40 px left, 20 px right and top, 30 px bottom.
            if (thumbnail) {
                inset_left = 40.0f;
                inset_bottom = this.size.Height - 30.0f;
                view_height = this.size.Height - 20.0f - 30.0f;
                view_width = this.size.Width - 40.0f - 20.0f;
            }

            string s;
            SizeF size;

            using Graphics graphics = Graphics.FromImage(image);
            if (Antialiasing) {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            }
            graphics.FillRectangle(FillBrush, 0, 0, this.size.Width, this.size.Height);

            // Stops once the background is filled when the image is too small for the plot area,
            // there are no sets or the first set lasts under 0.1.
            if (view_width < 0 || view_height < 0 || sets == null || sets.Count == 0 || sets[0].Duration < 0.1) return;

            // Calculate maximum, minimum acceleration
            double maximum_acceleration = double.MinValue;
            double minimum_acceleration = double.MaxValue;

            // Dynamic scaling fits the y range to enabled signals only; otherwise it uses each
            // set's stored range (or its cap), enabled or not.
            if (useDynamicScaling)
            {
                foreach (SignalSet set in sets)
                {
                    foreach (Signal signal in set.Signals)
                    {
                        if (signal.Enabled)
                        {
                            if (signal.MinMax.max > maximum_acceleration) maximum_acceleration = signal.MinMax.max;
                            if (signal.MinMax.min < minimum_acceleration) minimum_acceleration = signal.MinMax.min;
                        }
                    }
                }
            } else {
                foreach (SignalSet set in sets)
                {
                    if (set.YMax > maximum_acceleration) maximum_acceleration = set.YMax;
                    if (set.YMin < minimum_acceleration) minimum_acceleration = set.YMin;
                }
            }

            // Determine sample length in ticks
            long sample_length = (long)(sets[0].Summary.Length * sets[0].Duration);
            // Summary.Length times Duration gives the visible span in ticks. When the summary is
            // not enabled, spans under 5000 × 10000 ticks, which is 5 s at 10,000,000 ticks per
            // second, are widened to 5 s, so short data fill only part of the axis.
            if (!sets[0].Summary.Enabled && sample_length < 5000 * 10000) sample_length = 5000 * 10000;

            // Pad the range by 1%
            float padding = 0.01f * (float)(maximum_acceleration - minimum_acceleration);
            // For example, a range of -2 to 2 is padded by 0.04 to -2.04 to 2.04.
            maximum_acceleration = (float)(maximum_acceleration + padding);
            minimum_acceleration = (float)(minimum_acceleration - padding);
            // A flat signal gets zero padding, so equal bounds are split to keep y_range nonzero:
            // a positive level takes 0 as its minimum, otherwise the minimum drops by 1 (0 becomes
            // -1 to 0).
            if (maximum_acceleration == minimum_acceleration)
                if (maximum_acceleration > 0) minimum_acceleration = 0;
                else minimum_acceleration -= 1;

            // A fixed range replaces both bounds, padding included.
            if (limitYAxisRange)
            {
                minimum_acceleration = yAxisRange.min;
                maximum_acceleration = yAxisRange.max;
            }
            
            // Determine the span of the range
            float y_range = (float)(maximum_acceleration - minimum_acceleration);

            graphics.DrawLine(AxisPen, inset_left, inset_bottom, inset_left, inset_bottom - view_height);

            // Thumbnails skip the x label and the title.
            if (!thumbnail)
            {
                size = graphics.MeasureString(xLabel, Fonts.Label);
                graphics.DrawString(this.xLabel, Fonts.Label, TextBrush, inset_left + view_width / 2 - size.Width / 2, inset_bottom + 40);

                size = graphics.MeasureString(title, Fonts.Label);
                graphics.DrawString(title, Fonts.Label, TextBrush, (this.size.Width - size.Width) / 2, 5);
            }

            // Y-Axis tick factors
            SignalView.TickFactors yTickFactors = GetTickFactors(view_height, y_range);

            float max_yy = (float)maximum_acceleration;
            // Ticks start at the minimum truncated toward zero to a multiple of incr. For example,
            // -2.04 with incr 0.5 starts at -2.0, while 0.3 starts at 0, below the plot, and the
            // yy check then leaves that tick undrawn.
            float min_yy = ((int)(minimum_acceleration / yTickFactors.incr)) * yTickFactors.incr;
            if (!thumbnail)
            {
                while (min_yy < max_yy)
                {
                    s = min_yy.ToString(yTickFactors.form);
                    size = graphics.MeasureString(s, Fonts.Small);
                    float yy = (float)(inset_bottom - (min_yy - minimum_acceleration) / y_range * view_height);
                    if (yy < inset_bottom) {
                        graphics.DrawLine(TickLinePen, inset_left, yy, inset_left + view_width, yy);
                        graphics.DrawString(s, Fonts.Small, TickTextBrush, inset_left - size.Width - 5, yy - size.Height / 2);
                    }
                    min_yy += yTickFactors.incr;
                }
            }

            // X-Axis tick factors
            float span = (float)sample_length / TimeSpan.TicksPerSecond;
            // span is the axis width in seconds, taken from the tick length above.
            SignalView.TickFactors xTickFactors = GetTickFactors(view_width, span);

            // cutoff is the selection start in seconds; ticks is the first multiple of incr
            // strictly above it, and x is that label's distance from the left edge. For example,
            // cutoff 2.3 and incr 0.5 give the label 2.5 at x 0.2.
            float cutoff = (float)(sets[0].DurationInSeconds * sets[0].Summary.selection.Start);
            // 1-based tick marks
            float ticks = ((int)(cutoff / xTickFactors.incr) + 1) * xTickFactors.incr;

            // 0-based tick marks
            float x = ticks - cutoff;

            // If linked, 0-based tick marks
            if (sets[0].Summary.IsLinked) 
            {
                // Linked summaries label the left edge 0 and count seconds from there.
                ticks = 0;    
                x = 0;
            }

            // x, in seconds from the left edge, and the label advance together by incr until they
            // pass the right edge.
            while (x <= span)
            {
                s = ticks.ToString(xTickFactors.form) + "s";
                size = graphics.MeasureString(s, Fonts.Small);
                float x_pos = (float)(inset_left + x / span * view_width);
                // An empty selection gives a zero span; x / span is then not finite, so
                // the grid line is skipped.
                if (span != 0)
                    graphics.DrawLine(TickLinePen, x_pos, inset_bottom, x_pos, inset_bottom - view_height);
                graphics.DrawString(s, Fonts.Small, TickTextBrush, x_pos - size.Width / 2, inset_bottom + size.Height);

                x += xTickFactors.incr;
                ticks += xTickFactors.incr;
            }

            // The zero line is drawn only when zero lies above the bottom edge of the y range.
            float zero_y = (float)(inset_bottom - (0.0 - minimum_acceleration) / y_range * view_height);
            if (zero_y < inset_bottom)
                graphics.DrawLine(ZeroLinePen, inset_left, zero_y, inset_left + view_width, zero_y);

            // set a clipping region so the lines don't spill out of the graph area
            Region previous_clip = graphics.Clip;
            graphics.Clip = new Region(new RectangleF(inset_left, inset_bottom - view_height, view_width, view_height));

            // check to see that we had valid signals to plot
            bool haveTheDataToPlotIt = false;
            // One point list serves every signal and is cleared after each draw; 16384 is only its
            // starting capacity.
            List<Point> Scribble = new List<Point>(16384);
            foreach (SignalSet set in sets)
            {
                foreach (Signal signal in set.Signals)
                {
                    if (signal.Enabled)
                    {
                        // lstart and lend are the selection bounds in the signal's ticks; k walks
                        // from lstart by one sample's ticks and the loop stops once it passes
                        // lend.
                        long lstart = (long)(set.Summary.Start * signal.Duration);
                        long lend = (long)(set.Summary.End * signal.Duration);
                        haveTheDataToPlotIt = true;

                        long signal_sample_length = (long)(set.Summary.Length * signal.Duration);
                        // The 5-second minimum follows the first set's summary, as on the axis, so
                        // curve widths match the tick marks.
                        if ((!sets[0].Summary.Enabled && signal_sample_length < 5000 * 10000))
                            signal_sample_length = 5000 * 10000;

                        float stride = (float)(TimeSpan.TicksPerSecond / signal.Hertz);
                        float inverse_stride = (float)(signal.Hertz / TimeSpan.TicksPerSecond);// the scaling factor by which the x-axis works
                        // width_factor is pixels per sample, since ticks times samples per tick is
                        // the sample count across the axis. For example, 10 s at 100 Hz is 1000
                        // samples, so 600 px gives 0.6 px per sample.
                        float width_factor = view_width / (signal_sample_length * inverse_stride);
                        
                        float x_pos = inset_left;
                        bool first = true;
                        long k = lstart;
                        Point last_point = new Point();
                        Point new_point = new Point();

                        // The signal stays locked while its selected samples are read and turned
                        // into points.
                        lock (signal)
                        {
                            timestampedDouble[] data = signal.SelectedData(set.Summary.Start, set.Summary.End);
                            for (int i = 0; i < data.Length; i++)
                            {
                                double y_value = data[i].data;

                                if (double.IsNaN(y_value))
                                    new_point = last_point;
                                else if (double.IsNegativeInfinity(y_value))
                                    new_point = new Point((int)x_pos, (int)(inset_bottom - view_height));
                                else if (double.IsPositiveInfinity(y_value))
                                    new_point = new Point((int)x_pos, (int)inset_bottom);
                                else
                                {
                                    float y_pos = (float)(inset_bottom - (y_value - minimum_acceleration) / y_range * view_height);
                                    new_point = new Point((int)x_pos, (int)y_pos);
                                    // The first finite point is added here; as last_point then
                                    // equals new_point, the check below does not add it a second
                                    // time.
                                    if (first)
                                    {
                                        last_point = new_point;
                                        Scribble.Add(last_point);
                                        first = false;
                                    }
                                }

                                // A sample landing on the same pixel as the previous point adds
                                // nothing.
                                if (last_point.X != new_point.X || last_point.Y != new_point.Y)
                                    Scribble.Add(new_point);

                                last_point = new_point;
                                k += (long)stride;
                                if (k > lend)
                                    break;
                                x_pos += width_factor;
                            }
                            data = null;    // to minimize memory usage
                            GC.Collect();       // to minimize memory usage
                        }
                        // A drawing error goes to the console and the loop moves on to the next
                        // signal; the list is cleared either way.
                        try
                        {
                            graphics.DrawLines(signal.GraphPen, Scribble.ToArray());
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        Scribble.Clear();
                    }
                }
            }
            // Restoring the clip lets the rotated y label draw outside the plot rectangle.
            graphics.Clip = previous_clip;

 
            // With no enabled signal, the cursor and the y label are not drawn.
            if (haveTheDataToPlotIt == false) return;

            // Only a positive cursor_x draws the cursor, so 0 hides it.
            if (cursor_x > 0)
                graphics.DrawLine(CursorPen, cursor_x, inset_bottom, cursor_x, inset_bottom - view_height);

            if (!thumbnail)
            {
                size = graphics.MeasureString(this.YLabel, Fonts.Label);
                // The y label is drawn turned 270 degrees about a point 15 px from the left,
                // centred on the plot height.
                graphics.TranslateTransform(15, inset_bottom - view_height / 2 + size.Width / 2);
                graphics.RotateTransform(270);
                graphics.DrawString(this.YLabel, Fonts.Label, TextBrush, 0, 0);
                graphics.RotateTransform(0);
            }
        }

        /// <summary>
        /// Turns the mouse x into seconds and lists each enabled signal's sample value at that
        /// time, set by set; the cursor itself shows only on the next Render.
        /// </summary>
        public override string SetMousePosition(float mouse_x, float mouse_y)
        {
            string text = "";
            float inset_left = INSET_LEFT;
            float inset_bottom = size.Height - INSET_BOTTOM;
            float view_height = size.Height - INSET_TOP - INSET_BOTTOM;
            float view_width = size.Width - INSET_LEFT - INSET_RIGHT;

            cursor_x = mouse_x;

            // time = fraction across the plot × visible seconds + selection start. For example, on
            // a 600 px plot, mouse x 380 is 0.5 of the way across, so 4 s visible from 2 s gives 4
            // s.
            float cutoff = (float)(sets[0].DurationInSeconds * sets[0].Summary.selection.Start);
            float visible = (float)(sets[0].DurationInSeconds * sets[0].Summary.selection.Length);
            float percentage = (mouse_x - INSET_LEFT) / view_width;
            float time = percentage * visible + cutoff;

            // Outside the plot the text stays empty and cursor_x becomes 0, which hides the cursor
            // on the next Render.
            if (mouse_x >= inset_left && mouse_x <= inset_left + view_width)
            {
                text = "Starting at " + time.ToString("0.000") + "s:";
                foreach (SignalSet set in sets)
                {
                    bool commaflag = true;
                    text += "\r\n" + set.Name + ": ";
                    foreach (Signal signal in set.Signals)
                    {
                        if (signal.DataLength > 0 && set.DurationInSeconds > 0)
                        {
                            // The sample index is time as a fraction of the set's duration, times
                            // the sample count; indices outside RawData and disabled signals are
                            // left out of the text.
                            long located = (long)(time / set.DurationInSeconds * signal.DataLength);
                            if (located >= 0 && located < signal.RawData.Count && signal.Enabled)
                            {
                                if (commaflag) commaflag = false;
                                else text += ", ";
                                text += signal.Name + " = " + signal.RawData[(int)located].data.ToString("0.0000");
                            }
                        }
                    }
                }
            } else cursor_x = 0;

            return text;
        }
    }
}
