/*
 * Draws the frequency spectrum of every enabled signal into the view's image. Render takes each
 * signal's magnitudes from one of two places: a full FFT queue of an active set that is
 * collecting, or the signal's own FFT over the selected range. It maps the bins to pixels across
 * the configured frequency window, then scales all curves to the largest magnitude found. Pens and
 * point arrays are added in matching order so the drawing pass can pair them by index. Mouse
 * positions give no readout in this view.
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
    public class SignalViewFFT : SignalView
    {
        /// <summary>
        /// Margins in pixels around the plot area at full size; thumbnails use smaller fixed
        /// margins set in Render.
        /// </summary>
        private const float INSET_LEFT = 80.0f;
        private const float INSET_BOTTOM = 60.0f;
        private const float INSET_TOP = 40.0f;
        private const float INSET_RIGHT = 40.0f;
        /// <summary>
        /// Minimum number of selected samples for a stored signal to be transformed; below it the
        /// set's remaining signals are skipped for this frame.
        /// </summary>
        private const int TOO_SMALL_TO_FFT = 32;

        private SpectralAnalysis.BasicRealFFT signalProcessor = new SpectralAnalysis.BasicRealFFT();

        private bool isPSD = false;
        public bool IsPSD
        {
            get { return isPSD; }
            set { isPSD = value; }
        }

        private bool limitFrequencyRange = false;
        /// <summary>
        /// Frequency window in Hz. Render always uses its bounds for the x-axis labels and pixel
        /// scaling, and uses them to choose which bins to draw only when LimitFrequencyRange is
        /// set.
        /// </summary>
        private Extrema frequencyRange = new Extrema();

        public SignalViewFFT(SizeF size)
            : base(size)
        {
            xLabel = "Frequency";
            yLabel = "RMS";
        }

        public SignalViewFFT(SizeF size, bool isPSD)
            : base(size)
        {
            this.isPSD = isPSD;
            xLabel = "Frequency";
            yLabel = "RMS";
        }

        public bool LimitFrequencyRange
        {
            get { return limitFrequencyRange; }
            set { limitFrequencyRange = value; }
        }

        public Extrema FrequencyRange
        {
            get { return frequencyRange; }
            set { frequencyRange = value; }
        }

        public override Rectangle GetGraphRectangle()
        {
            // Y holds the bottom edge of the plot area rather than its top.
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
            string s;
            SizeF size;

            List<Pen> pens = new List<Pen>();
            List<PointF[]> scribbles = new List<PointF[]>();

            double maximum_pulse = 0;

            // Negative lower bounds are raised to 0 Hz, since bin indices start at 0 Hz.
            double cutoff_min = Math.Max(0, frequencyRange.min);
            double cutoff_max = Math.Min(double.MaxValue, frequencyRange.max);

            float inset_left = INSET_LEFT;
            float inset_bottom = this.size.Height - INSET_BOTTOM;
            float view_height = this.size.Height - INSET_TOP - INSET_BOTTOM;
            float view_width = this.size.Width - INSET_LEFT - INSET_RIGHT;

            // Thumbnails use tighter margins, 40 px left, 20 px right and top, 30 px bottom, to
            // leave more room for the curve.
            if (thumbnail)
            {
                inset_left = 40.0f;
                inset_bottom = this.size.Height - 30.0f;
                view_height = this.size.Height - 20.0f - 30.0f;
                view_width = this.size.Width - 40.0f - 20.0f;
            }

            foreach (SignalSet set in sets)
            {
                // j counts every signal, enabled or not, so it stays the right index into the
                // set's FFTQueues.
                int j = -1;
                foreach (Signal signal in set.Signals)
                {
                    j++;
                    if (signal.Enabled)
                    {
                        // Perform FFT
                        timestampedDouble[] spectrum = null;

                        // A live active set supplies its window from the per-signal FFT queue; any
                        // other set transforms the signal's selected range instead.
                        if (set.Collecting && set is ActiveSignalSet)
                        {
                            // Until the queue is full there is no complete window to transform, so
                            // break leaves this signal and the rest of the set unplotted for this
                            // frame.
                            if (((ActiveSignalSet)set).FFTQueues[j].IsFull)
                            {
                                ActiveSignalSet collector = (ActiveSignalSet)set;
                                try
                                {
                                    lock (collector)
                                    {
                                        // Only the values go to RealFFT.FFT; each output bin is
                                        // wrapped with timestamp 0, since later steps use only the
                                        // bin's position and its data.
                                        timestampedDouble[] data = collector.FFTQueues[j].AllData;
                                        List<double> dataDouble = new List<double>();
                                        foreach (timestampedDouble td in data)
                                        {
                                            dataDouble.Add(td.data);
                                        }
                                        List<double> FFTData = new List<double>(SpectralAnalysis.RealFFT.FFT(dataDouble.ToArray()));
                                        List<timestampedDouble> FFTTimestampedData = new List<timestampedDouble>();
                                        foreach (double d in FFTData)
                                        {
                                            FFTTimestampedData.Add(new timestampedDouble(0, d));
                                        }
                                        spectrum = FFTTimestampedData.ToArray();
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed transform shows a message box and skips only this
                                    // signal; no pen or points were added, so pens and scribbles
                                    // stay paired.
                                    MessageBox.Show(e.Message);
                                    continue;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            try
                            {
                                lock (signal)
                                {
                                    // The difference between End and Start, times DataLength, is
                                    // the selected sample count. For example, 0.1 of 200 samples
                                    // is 20, which is under 32, so break skips this signal and the
                                    // rest of the set.
                                    if ((set.Summary.End - set.Summary.Start) * signal.DataLength < TOO_SMALL_TO_FFT)
                                    {
                                        break;
                                    }
                                    spectrum = signal.FFT(set.Summary.Start, set.Summary.End);
                                }
                            }
                            catch (Exception e)
                            {
                                // On this path errors only go to the console, and the signal is
                                // skipped.
                                Console.WriteLine(e.Message);
                                continue;
                            }
                        }

                        int low;
                        int high;

                        if (limitFrequencyRange)
                        {
                            // Bins run evenly from 0 up to Nyquist, half of Hertz, so bin =
                            // frequency / Nyquist × length. For example, 100 Hz, 512 bins and a
                            // 10–25 Hz window give low 102 and high 256.
                            low = (int)(cutoff_min / (signal.Hertz / 2) * spectrum.Length);
                            high = (int)(cutoff_max / (signal.Hertz / 2) * spectrum.Length);
                            if (high < low)
                            {
                                int temp = high;
                                high = low;
                                low = temp;
                            }
                            // high is capped at the last bin, but low may reach Length; the point
                            // array below then has length zero.
                            if (high >= spectrum.Length) high = spectrum.Length - 1;
                            if (low > spectrum.Length) low = spectrum.Length;     // above Nyquist: no points
                            scribbles.Add(new PointF[high - low + 1]);
                        }
                        else
                        {
                            low = 0;
                            high = spectrum.Length - 1;
                            // Without a limit every bin is drawn, yet the x scale below still
                            // comes from the frequency window.
                            scribbles.Add(new PointF[spectrum.Length]);
                        }

                        // Calculate 1:1 Ratio
                        float hertz_per_pixel = (float)(cutoff_max - cutoff_min) / view_width;
                        // The stride is one bin's width in Hz times pixels per hertz. For example,
                        // 50/512 ≈ 0.098 Hz per bin, with 15 Hz across 600 px (40 px/Hz), gives
                        // about 3.9 px per bin.
                        float pixels_per_hertz = 1 / hertz_per_pixel;
                        // The 1:1 Ratio is the scaling factor by which the x-axis WORKS
                        // (ranges of the original y-range are scaled down to to fit in our x-axis
                        // like 0:300, 0:100, 0:50 mapped into some x = 0:100 to make graphing easier)

                        float frequency_stride = (float)(signal.Hertz / 2 / spectrum.Length) * pixels_per_hertz;

                        // Each curve starts at the left edge whatever frequency its first bin has.
                        // Y holds the raw magnitude and is scaled only after all signals are seen,
                        // because the scale uses the overall maximum.
                        float x_pos = inset_left;
                        int k = 0;
                        for (int i = low; i <= high; i++)
                        {
                            scribbles[scribbles.Count - 1][k].X = x_pos;
                            scribbles[scribbles.Count - 1][k].Y = (float)(spectrum[i].data);
                            x_pos += frequency_stride;

                            if (scribbles[scribbles.Count - 1][k].Y > maximum_pulse)
                                maximum_pulse = scribbles[scribbles.Count - 1][k].Y;
                            k++;
                        }
                        // The pen is added only after its points, keeping pens[n] the pen for
                        // scribbles[n].
                        pens.Add(signal.GraphPen);
                    }
                }
            }

            // Determine the maximum pulse
            if (maximum_pulse < 0.0001) maximum_pulse = 0.0001;

            using Graphics graphics = Graphics.FromImage(this.image);
            if (Antialiasing)
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            }
            // The whole image is repainted first, so nothing from a previous frame remains.
            graphics.FillRectangle(FillBrush, 0, 0, this.size.Width, this.size.Height);

            graphics.DrawLine(AxisPen, inset_left, inset_bottom, inset_left + view_width, inset_bottom);
            graphics.DrawLine(AxisPen, inset_left, inset_bottom, inset_left, inset_bottom - view_height);

            // GetTickFactors gives the step (incr) and number format (form). Ticks run from 0 to
            // just below the maximum magnitude, which is floored at 0.0001 so that neither this
            // loop nor the point scaling divides by zero when every magnitude is zero.
            SignalView.TickFactors yTicks = GetTickFactors(view_height, (float)maximum_pulse);

            // Write the Y-Axis tics
            float i2 = 0;
            // Draw the tics
            while (i2 < maximum_pulse)
            {
                s = i2.ToString(yTicks.form);
                size = graphics.MeasureString(s, Fonts.Small);
                float yy = (float)(inset_bottom - view_height * (i2 / maximum_pulse));
                graphics.DrawLine(TickLinePen, inset_left, yy, inset_left + view_width, yy);
                graphics.DrawString(s, Fonts.Small, TextBrush, inset_left - size.Width, yy - size.Height / 2);

                i2 += yTicks.incr;
            }

            // Display the X-axis tics
            float xTick_count = 10;
            if (thumbnail)
            {
                xTick_count = 2;
            }

            // Labels split the frequency window into equal steps starting one step above
            // cutoff_min, so the left edge has no label; for example, 0–50 Hz with 10 ticks gives
            // 5, 10 … 50 Hz. Pixel steps are floored to whole pixels.
            float displayedX_per_tick = (float)(cutoff_max - cutoff_min) / xTick_count;
            float xDisplayedValue = (float)cutoff_min + displayedX_per_tick;
            float xPosition_per_tick = (int)Math.Floor(view_width / xTick_count);
            float xPositionAmount = xPosition_per_tick;

            string specialFormat;
            // Narrow steps get more decimals; for example, a 0.5 Hz step prints as 0.50Hz and a 5
            // Hz step as 5.0Hz.
            if (displayedX_per_tick < 1)
                specialFormat = "0.00Hz";
            else if (displayedX_per_tick < 10)
                specialFormat = "0.0Hz";
            else
                specialFormat = "0Hz";

            for (int i3 = 0; i3 < xTick_count; i3++)
            {
                graphics.DrawLine(TickLinePen, xPositionAmount + inset_left, INSET_TOP, xPositionAmount + inset_left, inset_bottom + 5);

                s = xDisplayedValue.ToString(specialFormat);
                size = graphics.MeasureString(s, Fonts.Small);
                graphics.DrawString(s, Fonts.Small, TextBrush, xPositionAmount + inset_left - size.Width / 2, inset_bottom + 5 + 6);

                xDisplayedValue += displayedX_per_tick;
                xPositionAmount += xPosition_per_tick;
            }

            // If nothing is there don't continue on..
            if (scribbles.Count == 0)
            {
                // With no curve to draw, a centred message replaces the plot while the grid stays.
                string waitingText = "Waiting on sufficient data for FFT";
                SizeF waitingSize = graphics.MeasureString(waitingText, Fonts.Small);
                graphics.DrawString(waitingText, Fonts.Small, Brushes.Blue, 
                    (this.size.Width - waitingSize.Width) / 2,
                    (this.size.Height - waitingSize.Height) / 2);
            }
            else
            {
                i2 = 0;
                foreach (PointF[] ePts in scribbles)
                {
                    // pointOne and the first point both sit at the left edge, and pointOne takes
                    // the first point's Y, so the first segment has zero length and the curve
                    // starts at its first bin.
                    PointF pointOne = new PointF(inset_left, inset_bottom - view_height / 2);
                    PointF pointTwo = new PointF(inset_left, inset_bottom);

                    bool isStart = true;
                    // Print the points
                    for (int i = 0; i < ePts.Length; i++)
                    {
                        pointTwo.X = ePts[i].X;
                        // Magnitudes are scaled against the shared maximum, then clamped into the
                        // plot rectangle; NaN is placed on the top edge.
                        pointTwo.Y = (float)(inset_bottom - view_height * (ePts[i].Y / maximum_pulse));

                        if (float.IsNaN(pointTwo.Y)) pointTwo.Y = (inset_bottom - view_height);
                        if (pointTwo.X < inset_left) pointTwo.X = inset_left;
                        if (pointTwo.X > inset_left + view_width) pointTwo.X = inset_left + view_width;
                        if (pointTwo.Y > inset_bottom) pointTwo.Y = inset_bottom;
                        if (pointTwo.Y < inset_bottom - view_height) pointTwo.Y = (inset_bottom - view_height);

                        if (isStart)
                        {
                            pointOne.Y = pointTwo.Y;
                            isStart = false;
                        }
                        // i2, reused here as a curve counter, picks the pen that was added with
                        // these points.
                        graphics.DrawLine(pens[(int)i2], pointOne, pointTwo);
                        pointOne = pointTwo;
                    }
                    i2++;
                }
            }

            // Thumbnails skip the axis labels and the title.
            if (!thumbnail)
            {
                s = xLabel;
                size = graphics.MeasureString(s, Fonts.Label);
                graphics.DrawString(s, Fonts.Label, TextBrush, inset_left + view_width / 2 - size.Width / 2, inset_bottom + 30);


                size = graphics.MeasureString(title, Fonts.Label);
                graphics.DrawString(title, Fonts.Label, TextBrush, (this.size.Width - size.Width) / 2, 5);

                s = yLabel;
                size = graphics.MeasureString(s, Fonts.Label);
                // The y label is drawn turned 270 degrees about a point 10 px from the left,
                // centred on the plot height.
                graphics.TranslateTransform(10, inset_bottom - view_height / 2 + size.Width / 2);
                graphics.RotateTransform(270);
                graphics.DrawString(s, Fonts.Label, TextBrush, 0, 0);
                graphics.RotateTransform(0);
            }
        }

        public override string SetMousePosition(float mouse_x, float mouse_y)
        {
            return "";
        }
    }
}
