/*
 * Draws a compact overview graph of every enabled signal across the whole recording, with a
 * movable selection window over it. The window is kept as start and end fractions between 0 and 1
 * of the recording length. Mouse, wheel, keys and Zoom change that window. UpdateAll then clears
 * the cached plot and asks each registered Plotter to refresh. Equalize resizes the windows of
 * linked summaries so they cover the same length of time, and moves a linked video to the window's
 * middle. Mouse movement also sends the window's position in seconds to each registered listener.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    public class SummaryControl : Control
    {
        /// <summary>
        /// Same units as SignalSet.Duration, which the time axis divides by TimeSpan.TicksPerSecond
        /// to get seconds, so this is five seconds of ticks. While the control is disabled, Render
        /// keeps the window on this trailing span.
        /// </summary>
        public const long ACTIVE_LIMIT = 50000000;
        /// <summary>
        /// Holds the selection as fractions of the full recording and maps those fractions to pixel
        /// positions for the four corner handles.
        /// </summary>
        public class Selection
        {
            public enum HandleID
            {
                UPPER_LEFT,
                LOWER_LEFT,
                UPPER_RIGHT,
                LOWER_RIGHT
            }

            /// <summary>
            /// When true, the Start and End getters report 0 and 1, but the stored fields are kept,
            /// so clearing the flag brings back the earlier window.
            /// </summary>
            public bool SelectAll
            {
                get { return selectAll; }
                set { selectAll = value; }
            }
            /// <summary>
            /// Any non-negative value is stored as given. A negative value becomes 0 if it is below
            /// end, otherwise both fields reset to 0. For example, -0.05 with end at 0.3 gives
            /// start 0.
            /// </summary>
            public float Start
            {
                get { return SelectAll ? 0.0f : start; }
                set
                {
                    if (value >= 0.0f ||
                        (value <= 1.0f && value < end))
                    {
                        start = value;
                        if (start < 0.0f) start = 0.0f;
                    }
                    else
                    {
                        start = end = 0.0f;
                    }
                }
            }

            /// <summary>
            /// Any non-negative value is stored and capped at 1, so 1.2 becomes 1. A negative value
            /// is stored only if it is above start, otherwise both fields reset to 0.
            /// </summary>
            public float End
            {
                get { return SelectAll ? 1.0f : end; }
                set
                {
                    if (value >= 0.0f ||
                        (value <= 1.0f && value > start))
                    {
                        end = value;
                        if (end > 1.0f) end = 1.0f;
                    }
                    else
                    {
                        start = end = 0.0f;
                    }
                }
            }

            public float Length { get { return End - Start; } }
            /// <summary>
            /// Values outside the open range 0 to 20 are ignored and the previous radius stays.
            /// </summary>
            public float HandleRadius
            {
                get { return handleRadius; }
                set
                {
                    if (value > 0.0f && value < 20.0f) handleRadius = value;
                }
            }

            /// <summary>
            /// Maps a fraction to a pixel column inside a plot area that starts at x and is width
            /// wide. The upper handles sit at y and the lower ones at y + height. For example,
            /// width 200, x 10 and Start 0.25 give a column of 60. A value outside the enum returns
            /// (-1, -1).
            /// </summary>
            public PointF ComputeHandlePos(HandleID handle, float width, float x, float y, float height)
            {
                PointF pos = new PointF(-1.0f, -1.0f);

                switch (handle)
                {
                    case HandleID.UPPER_LEFT: pos = new PointF(width * Start + x, y); break;
                    case HandleID.LOWER_LEFT: pos = new PointF(width * Start + x, y + height); break;
                    case HandleID.UPPER_RIGHT: pos = new PointF(width * End + x, y); break;
                    case HandleID.LOWER_RIGHT: pos = new PointF(width * End + x, y + height); break;
                }

                return pos;
            }

            private bool selectAll = false;
            private float start = 0.0f;
            private float end = 0.1f;
            private float handleRadius = 10.0f;
        }

        /// <summary>
        /// The current mouse gesture. Equalize also reads it to decide which end of each linked
        /// window stays fixed.
        /// </summary>
        private enum MouseAction
        {
            NONE,
            STRETCH_LEFT,
            STRETCH_RIGHT,
            DRAG
        }

        private enum MouseLocation
        {
            NOWHERE,
            SUMMARY,
            SUMMARY_BOX,
            SUMMARY_LEFT,
            SUMMARY_RIGHT,
            MAIN_GRAPH
        }

        /// <summary>
        /// Public, so Equalize can reach another control's selection directly through its first
        /// signal set's Summary.
        /// </summary>
        public Selection selection = new Selection();
        private List<Plotter> updateList = new List<Plotter>();
        /// <summary>
        /// The constructor adds the control itself, so Equalize always processes its own window
        /// along with the linked ones, and IsLinked is true for every constructed instance.
        /// </summary>
        private List<SummaryControl> linkedSummaries = new List<SummaryControl>();
        private SynchronizedVideo linkedVideo = null;
        private List<Listener> listeners = new List<Listener>();

        /// <summary>
        /// These write straight to the selection without redrawing or updating plotters, unlike
        /// SelectAll below.
        /// </summary>
        public float Start { get { return selection.Start; } set { selection.Start = value; } }
        public float End { get { return selection.End; } set { selection.End = value; } }
        public float Length { get { return selection.Length; } }
        /// <summary>
        /// Toggling this redraws and refreshes the plotters at once, because the effective window
        /// jumps between the stored range and 0 to 1.
        /// </summary>
        public bool SelectAll
        {
            get { return selection.SelectAll; }
            set
            {
                selection.SelectAll = value;
                UpdateAll();
            }
        }

        public void AddPlotter(Plotter plotter) { updateList.Add(plotter); }
        public void LinkSummary(SummaryControl summary) { linkedSummaries.Add(summary); }
        public bool IsLinked { get { return linkedSummaries.Count > 0; } }
        public SynchronizedVideo LinkedVideo { get { return linkedVideo; } set { linkedVideo = value; } }
        public bool LinkedToVideo { get { return linkedVideo != null; } }
        public void AddListener(Listener listener) { if (listener != null) listeners.Add(listener); }

        // Color control
        private Color fillColor = Color.Ivory;
        private Color textColor = Color.Black;
        private Color axisColor = Color.Black;
        private Color selectionColor = Color.FromArgb(128, 180, 180, 220);
        private Color handleColor = Color.Silver;

        private Brush fillBrush = new SolidBrush(Color.Ivory);
        private Pen fillPen = new Pen(Color.Ivory, 1.0f);
        private Brush textBrush = new SolidBrush(Color.Black);
        private Pen textPen = new Pen(Color.Black, 1.0f);
        private Brush axisBrush = new SolidBrush(Color.Black);
        private Pen axisPen = new Pen(Color.Black, 1.0f);
        private Brush selectionBrush = new SolidBrush(Color.FromArgb(128, 180, 180, 220));
        private Pen selectionPen = new Pen(Color.FromArgb(128, 180, 180, 220));
        private Brush handleBrush = new SolidBrush(Color.Silver);
        private Pen handlePen = new Pen(Color.Silver, 1.0f);

        /// <summary>
        /// Each color setter disposes the old brush and pen and makes new ones. A Brush or Pen
        /// obtained earlier from the matching getter must not be kept after the color changes.
        /// </summary>
        public Color FillColor
        {
            get { return fillColor; }
            set
            {
                fillColor = value;
                fillBrush.Dispose(); fillPen.Dispose();
                fillBrush = new SolidBrush(fillColor);
                fillPen = new Pen(fillColor);
            }
        }

        public Brush FillBrush { get { return fillBrush; } }
        public Pen FillPen { get { return fillPen; } }

        public Color TextColor
        {
            get { return textColor; }
            set
            {
                textColor = value;
                textBrush.Dispose(); textPen.Dispose();
                textBrush = new SolidBrush(textColor);
                textPen = new Pen(textColor);
            }
        }

        public Brush TextBrush { get { return textBrush; } }
        public Pen TextPen { get { return textPen; } }

        public Color AxisColor
        {
            get { return axisColor; }
            set
            {
                axisColor = value;
                axisBrush.Dispose(); axisPen.Dispose();
                axisBrush = new SolidBrush(axisColor);
                axisPen = new Pen(axisColor);
            }
        }

        public Brush AxisBrush { get { return axisBrush; } }
        public Pen AxisPen { get { return axisPen; } }

        public Color SelectionColor
        {
            get { return selectionColor; }
            set
            {
                selectionColor = value;
                selectionBrush.Dispose(); selectionPen.Dispose();
                selectionBrush = new SolidBrush(selectionColor);
                selectionPen = new Pen(selectionColor);
            }
        }
        public Brush SelectionBrush { get { return selectionBrush; } }
        public Pen SelectionPen { get { return selectionPen; } }

        public Color HandleColor
        {
            get { return handleColor; }
            set
            {
                handleColor = value;
                handleBrush.Dispose(); handlePen.Dispose();
                handleBrush = new SolidBrush(handleColor);
                handlePen = new Pen(handleColor);
            }
        }

        public Brush HandleBrush { get { return handleBrush; } }
        public Pen HandlePen { get { return handlePen; } }

        private SignalView.ColorModeType colorMode = SignalView.ColorModeType.Default;
        /// <summary>
        /// Goes through the five color setters, so every brush and pen is rebuilt before the
        /// repaint. An unlisted mode value changes only the stored mode.
        /// </summary>
        public SignalView.ColorModeType ColorMode
        {
            get { return colorMode; }
            set
            {
                colorMode = value;
                switch (colorMode)
                {
                    case SignalView.ColorModeType.Default:
                        FillColor = Color.Ivory;
                        TextColor = Color.Black;
                        AxisColor = Color.Black;
                        SelectionColor = Color.FromArgb(128, 180, 180, 220);
                        HandleColor = Color.Silver;
                        break;
                    case SignalView.ColorModeType.Inverted:
                        FillColor = Color.Black;
                        TextColor = Color.Lavender;
                        AxisColor = Color.SlateGray;
                        SelectionColor = Color.FromArgb(128, 125, 125, 165);
                        HandleColor = Color.SlateGray;
                        break;
                }
                Invalidate();
            }
        }


        /// <summary>
        /// The step for wheel, arrow keys and Zoom, as a fraction of the full recording. The
        /// default of 0.01 is one percent of the width.
        /// </summary>
        private float nudge = 0.01f;
        public float Nudge { get { return nudge; } set { nudge = value; } }
        public enum ZoomDirection { In, Out }

        /// <summary>
        /// After any change, this drops the cached plot, repaints, equalizes linked windows and
        /// refreshes the plotters.
        /// </summary>
        public void Zoom(ZoomDirection direction)
        {
            if (direction == ZoomDirection.In)
            {
                // Zooming in trims Nudge from each end, and only while the window is longer than
                // three nudges. With Nudge 0.01, a window of 0.2 to 0.5 becomes 0.21 to 0.49, and
                // a window of 0.03 or less stays unchanged.
                if (selection.Length > 3.0f * Nudge)
                {
                    selection.Start = selection.Start + Nudge;
                    selection.End = selection.End - Nudge;
                }
            }
            else
            {
                // Zooming out may push Start below 0 or End above 1. The Selection setters clamp
                // those to 0 and 1.
                selection.Start = selection.Start - Nudge;
                selection.End = selection.End + Nudge;
            }
            graphImage = null;
            Invalidate();
            Equalize();
            UpdateAll();
        }

        private double duration = 0.0;
        /// <summary>
        /// Reads only the first signal set, so SignalSets must hold at least one set. The duration
        /// field, which holds the longest set, is not used here.
        /// </summary>
        public double Duration { get { return signalSets[0].Duration; } }      

        /// <summary>
        /// Places the video at the middle of the first set's summary window. For example, StartTime
        /// 1,000,000, Duration 20,000,000 and a window of 0.2 to 0.4 give a middle of 0.3 and a
        /// tick of 7,000,000.
        /// </summary>
        public void SyncTheVideo()
        {
            double middle = (SignalSets[0].Summary.selection.Start + SignalSets[0].Summary.selection.End) / 2.0;
            linkedVideo.SelectedTick = signalSets[0].StartTime + (long)(middle * signalSets[0].Duration);
        }

        #region Equalize
        private MouseAction action = MouseAction.NONE;
        /// <summary>
        /// Turns this window's fraction into an absolute length of time and applies that same
        /// length to every linked summary. Each linked window is refitted as a fraction of its own
        /// duration.
        /// </summary>
        public void Equalize()
        {
            if (linkedVideo != null)
            {
                SyncTheVideo();
            }
            if (linkedSummaries.Count > 0)
            {
                // The selected time span, reduced to the shortest linked duration so that every
                // linked window can fit it. A shorter partner therefore also shrinks this
                // control's own window.
                double minDuration = selection.Length * Duration;

                foreach (SummaryControl summary in linkedSummaries)
                {
                    if (minDuration > summary.Duration) minDuration = summary.Duration;
                }

                float ratio, newStart, newEnd;

                foreach (SummaryControl summary in linkedSummaries)
                {
                    // Converts the shared time span into a fraction for this summary. For example,
                    // 20 seconds selected and a 40 second partner give a ratio of 0.5.
                    ratio = (float)(minDuration / summary.Duration);
                    switch (action)
                    {
                        // A left stretch keeps End fixed and sets Start to End minus ratio. If
                        // that falls below 0, the window is pinned to the left edge instead.
                        case MouseAction.STRETCH_LEFT:
                            newStart = summary.SignalSets[0].Summary.selection.End - ratio;
                            if (newStart < 0.0f)
                            {
                                summary.SignalSets[0].Summary.selection.Start = 0.0f;
                                summary.SignalSets[0].Summary.selection.End = ratio;
                            }
                            else
                            {
                                summary.SignalSets[0].Summary.selection.Start = newStart;
                                summary.SignalSets[0].Summary.selection.End = newStart + ratio;
                            }
                            summary.UpdateAll();
                            break;
                        case MouseAction.NONE:
                        // MouseUp sets the action to NONE before calling, so a release always
                        // takes this path. Start stays fixed unless End would pass 1. For example,
                        // Start 0.7 and ratio 0.5 become 0.5 to 1.
                        case MouseAction.STRETCH_RIGHT:
                            newEnd = summary.SignalSets[0].Summary.selection.Start + ratio;
                            if (newEnd > 1.0f)
                            {
                                summary.SignalSets[0].Summary.selection.End = 1.0f;
                                summary.SignalSets[0].Summary.selection.Start = 1.0f - ratio;
                            }
                            else
                            {
                                summary.SignalSets[0].Summary.selection.End = newEnd;
                                summary.SignalSets[0].Summary.selection.Start = newEnd - ratio;
                            }
                            summary.UpdateAll();
                            break;
                        // A drag leaves linked windows untouched.
                        case MouseAction.DRAG:
                            break;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The cached plot of all signals. Setting it to null makes the next Render plot again. It
        /// must be cleared whenever the data, size or scale changes.
        /// </summary>
        protected Bitmap graphImage;
        private SolidBrush redBrush = new SolidBrush(Color.Red);
        private SolidBrush blueBrush = new SolidBrush(Color.Blue);

        /// <summary>
        /// Also records the longest set duration in the duration field. Null is accepted.
        /// </summary>
        public List<SignalSet> SignalSets
        {
            get { return signalSets; }
            set
            {
                signalSets = value;
                duration = 0.0;
                if (signalSets != null)
                {
                    foreach (SignalSet set in signalSets)
                    {
                        if (set.Duration > duration) duration = set.Duration;
                    }
                }
            }
        }

        private List<SignalSet> signalSets = null;

        private IContainer components = null;

        /// <summary>
        /// Widens the window to the whole recording and drops the cached plot, but does not
        /// repaint.
        /// </summary>
        public void Initialize()
        {
            graphImage = null;
            selection.Start = 0.0f;
            selection.End = 1.0f;
            duration = 0.0;
        }

        public void Reset() { graphImage = null; Invalidate(); }
        /// <summary>
        /// Clears the cache and repaints. Then, for each plotter in the order added, it asks for an
        /// update and then a buffer reset.
        /// </summary>
        public void UpdateAll() { Reset(); foreach (Plotter plotter in updateList) { plotter.ThreadedUpdate(); plotter.ThreadedBufferReset(); } }
        /// <summary>
        /// UpdateAll already clears the cached plot, so this does the same as UpdateAll.
        /// </summary>
        public void ResetAndUpdateAll() { graphImage = null; UpdateAll(); }

        /// <summary>
        /// The mouse wheel is wired here and the other events in InitializeComponent. Adding itself
        /// to linkedSummaries means Equalize always covers this control.
        /// </summary>
        public SummaryControl()
        {
            InitializeComponent();
            DoubleBuffered = true;
            selection.Start = 0.0f;
            selection.End = 0.1f;
            MouseWheel += new MouseEventHandler(SummaryControl_MouseWheel);
            linkedSummaries.Add(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            MouseLeave += new EventHandler(SummaryControl_MouseLeave);
            MouseMove += new MouseEventHandler(SummaryControl_MouseMove);
            MouseDoubleClick += new MouseEventHandler(SummaryControl_MouseDoubleClick);
            KeyUp += new KeyEventHandler(SummaryControl_KeyUp);
            MouseDown += new MouseEventHandler(SummaryControl_MouseDown);
            Resize += new EventHandler(SummaryControl_Resize);
            MouseUp += new MouseEventHandler(SummaryControl_MouseUp);
            MouseEnter += new EventHandler(SummaryControl_MouseEnter);
            ResumeLayout(false);
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Render(pe.Graphics);
            base.OnPaint(pe);
        }

        /// <summary>
        /// When disabled, this shows a status message and lets the window follow live data. When
        /// enabled, it draws the cached signal plot, the selection with its handles, and the time
        /// labels. The enabled path needs SignalSets to be non-null.
        /// </summary>
        public void Render(Graphics g)
        {

            // Fill the canvas
            g.FillRectangle(FillBrush, 0.0f, 0.0f, Width, Height);

            if (!Enabled)
            {
                Brush fontBrush = null;
                string message;
                // No data yet. Otherwise the first set's first signal decides whether monitoring
                // or recording is shown. A recording also shows the seconds left before
                // RecordingLimit.
                if (signalSets == null || signalSets[0].Duration <= 0.100)
                {
                    message = "To begin collecting data, press either the record or monitor button ";
                    fontBrush = blueBrush;
                }
                else
                {
                    if (signalSets[0].Signals[0].Monitoring)
                    {
                        message = "Monitoring Live Data..." + signalSets[0].DurationInSeconds.ToString("0.00");
                        fontBrush = blueBrush;
                    }
                    else
                    {
                        message = "Recording Live Data: " + signalSets[0].DurationInSeconds.ToString("0.00") + " total seconds | Recording will stop in: " + (signalSets[0].RecordingLimit - signalSets[0].DurationInSeconds).ToString("0.00") + " seconds";
                        fontBrush = redBrush;
                    }
                }

                SizeF size = g.MeasureString(message, Fonts.LargeBold);
                g.DrawString(message, Fonts.LargeBold, fontBrush, (Width-size.Width)/2.0f, (Height-size.Height)/2.0f);

                if (signalSets != null)
                {
                    // Painting while disabled moves the window. For example, a Duration of
                    // 200,000,000 gives a window of 0.75 to 1, which is the last 50,000,000 ticks.
                    // A shorter recording shows all of it.
                    if (signalSets[0].Duration > ACTIVE_LIMIT)
                    {
                        selection.End = 1.0f;
                        selection.Start = 1.0f - (float)ACTIVE_LIMIT / signalSets[0].Duration;
                    }
                    else
                    {
                        selection.Start = 0.0f;
                        selection.End = 1.0f;
                    }
                }
            }
            else
            {
                // The layout is shared with the mouse handlers, which must compute it the same
                // way. With Width 400, Height 120, radius 10 and a font height of 13, fontHeight
                // is 23, w is 380, h is 74 and y is 97. name ends as the last set's DetailedName.
                float radius = selection.HandleRadius;
                float fontHeight = Fonts.Small.GetHeight() + selection.HandleRadius;
                float w = Width - 2.0f * selection.HandleRadius;
                float h = Height - 2.0f * fontHeight;
                float y = fontHeight + h;

                // Compute the possible time range
                long minStart = 0;
                long maxEnd = 0;

                // The vertical scale covers only enabled signals. With none enabled, the border
                // arithmetic below overflows, so max becomes negative infinity and min positive
                // infinity.
                double max = double.MinValue;
                double min = double.MaxValue;

                string name = "";

                foreach (SignalSet set in signalSets)
                {
                    name = set.DetailedName;

                    if (set.Duration > maxEnd) maxEnd = set.Duration;
                    foreach (Signal s in set.Signals)
                    {
                        if (s.Enabled)
                        {
                            if (s.MinMax.max > max) max = s.MinMax.max;
                            if (s.MinMax.min < min) min = s.MinMax.min;
                        }
                    }
                }

                // Adds one percent of the value range above and below so lines do not touch the
                // frame.
                float border = 0.01f * (float)(max - min);
                max = (float)(max + border);
                min = (float)(min - border);

                #region Check for Infinities and NaN
                // This catches the case with no enabled signals and gives a default scale of -10
                // to 10.
                if (max == double.NegativeInfinity)
                {
                    max = 10.0;
                    border = 0.01f * (float)(max - min);
                }

                if (min == double.PositiveInfinity)
                {
                    min = -10.0;
                    border = 0.01f * (float)(max - min);
                }
                #endregion

                // A flat signal would make yrange zero. For example, a constant 5 is scaled from 0
                // to 5, and a value of 0 or below gets min 1.
                if (max == min)
                    if (max > 0)
                        min = 0;
                    else
                        min = 1;

                long startTime = minStart;
                long endTime = maxEnd;
                long range = endTime - startTime;

                float yrange = (float)(max - min);

                // The signals are plotted into the bitmap only after the cache was cleared. Later
                // repaints just copy it.
                if (graphImage == null)
                {
                    graphImage = new Bitmap((int)w, (int)h);
                    if (graphImage == null) MessageBox.Show(" graphimage == null ?");
                    Graphics graphics = Graphics.FromImage(graphImage);

                    // Plot every enabled signal over the whole recording
                    foreach (SignalSet set in signalSets)
                    {
                        foreach (Signal signal in set.Signals)
                        {
                            if (signal.Enabled)
                            {
                                // Compute how many ticks per sample there are
                                float ticksPerSample = (float)(TimeSpan.TicksPerSecond / signal.Hertz);
                                float samplesPerTick = (float)(signal.Hertz / TimeSpan.TicksPerSecond);
                                // Each set is stretched to the full width using its own Duration,
                                // not the longest one.
                                float step = w / (set.Duration * samplesPerTick);
                                float x = 0.0f;


                                bool firstPoint = true;
                                long tick = 0;


                                System.Drawing.Point start = new System.Drawing.Point();
                                System.Drawing.Point point = new System.Drawing.Point();

                                timestampedDouble[] samples = signal.SelectedData(0.0f, 1.0f);
                                List<System.Drawing.Point> points = new List<System.Drawing.Point>(16384);
                                for (int i = 0; i < samples.Length; ++i)
                                {
                                    // NaN samples add no vertex, but x and tick still advance, so
                                    // the line joins the samples on either side.
                                    if (!Double.IsNaN(samples[i].data))
                                    {
                                        // Maps min to the bottom of the bitmap and max to the top.
                                        // With min -10, max 10 and h 74, a value of 0 lands at 37.
                                        float wy = (float)(h - (samples[i].data - min) / yrange * h);
                                        point = new System.Drawing.Point((int)x, (int)wy);

                                        if (firstPoint)
                                        {
                                            start = point;
                                            points.Add(start);
                                            firstPoint = false;
                                        }

                                        // Repeated integer pixels are dropped, which keeps dense
                                        // data to one vertex per distinct point. The first point
                                        // is not added twice, because start already equals it.
                                        if (start.X != point.X || start.Y != point.Y)
                                            points.Add(point);

                                        start = point;
                                    }

                                    // Stops once the sample time passes the set's Duration, so
                                    // samples beyond it are not drawn.
                                    tick += (long)ticksPerSample;
                                    if (tick > set.Duration)
                                    {
                                        break;
                                    }
                                    x += step;
                                }
                                // Any exception from DrawLines, such as for a single-point list,
                                // is swallowed so one signal cannot stop the rest from plotting.
                                try
                                {
                                    if (points.Count > 0)
                                        graphics.DrawLines(signal.GraphPen, points.ToArray());
                                }
                                catch (Exception) { }
                                points.Clear();
                            }
                        }
                    }
                    graphics.Dispose();
                }
                if (graphImage != null)
                    g.DrawImage(graphImage, radius, fontHeight);
                
                // Draw the bounding box 
                g.DrawRectangle(AxisPen, new Rectangle((int)(radius), (int)(fontHeight), (int)w, (int)h));

                #region Selection Code

                // Draw the selection area with handles

                float handleRadius = selection.HandleRadius;
                float halfHandle = handleRadius / 2.0f;
                // Handle positions use the same area as the bitmap: offset by radius and
                // fontHeight, w wide and h tall.
                PointF ul = selection.ComputeHandlePos(Selection.HandleID.UPPER_LEFT, w, radius, fontHeight, h);
                PointF ll = selection.ComputeHandlePos(Selection.HandleID.LOWER_LEFT, w, radius, fontHeight, h);
                PointF ur = selection.ComputeHandlePos(Selection.HandleID.UPPER_RIGHT, w, radius, fontHeight, h);
                PointF lr = selection.ComputeHandlePos(Selection.HandleID.LOWER_RIGHT, w, radius, fontHeight, h);

                float left = ul.X;
                float right = ur.X;
                float middle = (ul.X + ur.X) / 2.0f;

                // The width is cut to whole pixels. The Azure line marks the middle, which is the
                // point SyncTheVideo follows.
                g.FillRectangle(SelectionBrush, left, fontHeight, (float)(int)(selection.Length * w), h);
                g.DrawLine(Pens.Azure, middle, fontHeight, middle, y);

                // Each circle is handleRadius across, so its drawn radius is halfHandle. Nearby
                // accepts clicks up to the full HandleRadius, twice the drawn size.
                g.FillEllipse(HandleBrush, left - halfHandle, fontHeight - halfHandle, handleRadius, handleRadius);
                g.DrawEllipse(AxisPen, left - halfHandle, fontHeight - halfHandle, handleRadius, handleRadius);
                g.FillEllipse(HandleBrush, right - halfHandle, fontHeight - halfHandle, handleRadius, handleRadius);
                g.DrawEllipse(AxisPen, right - halfHandle, fontHeight - halfHandle, handleRadius, handleRadius);
                g.FillEllipse(HandleBrush, left - halfHandle, fontHeight + h - halfHandle, handleRadius, handleRadius);
                g.DrawEllipse(AxisPen, left - halfHandle, fontHeight + h - halfHandle, handleRadius, handleRadius);
                g.FillEllipse(HandleBrush, right - halfHandle, fontHeight + h - halfHandle, handleRadius, handleRadius);
                g.DrawEllipse(AxisPen, right - halfHandle, fontHeight + h - halfHandle, handleRadius, handleRadius);
                #endregion

                // Draw the time axis as the bottom
                #region Time Axis


                string mins = "0.0s";
                // Labels run from 0 to the longest set's duration in seconds, with the halfway
                // value under the centre. For example, 300,000,000 ticks gives 30.0s and 15.0s.
                double maxt = (double)range / TimeSpan.TicksPerSecond;
                string maxs = maxt.ToString("0.0s");

                maxt /= 2.0;

                string cent = maxt.ToString("0.0s");

                SizeF textSize = g.MeasureString(mins, Fonts.Tiny);
                g.DrawString(mins, Fonts.Tiny, TextBrush, radius - textSize.Width / 2.0f, fontHeight + h + 5.0f);

                textSize = g.MeasureString(maxs, Fonts.Tiny);
                g.DrawString(maxs, Fonts.Tiny, TextBrush, radius + w - textSize.Width / 2.0f - 5.0f, fontHeight + h + 5.0f);

                textSize = g.MeasureString(cent, Fonts.Tiny);
                g.DrawString(cent, Fonts.Tiny, TextBrush, radius + w / 2 - textSize.Width / 2.0f, fontHeight + h + 5.0f);


                textSize = g.MeasureString(name, Fonts.Small);
                g.DrawString(name, Fonts.Small, TextBrush, radius, fontHeight - 0.0f - 18);
                #endregion
            }
        }

        /// <summary>
        /// Strict distance test, so a point exactly radius away does not count.
        /// </summary>
        private bool Nearby(double radius, double x, double y, PointF p)
        {
            double d = Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
            return d < radius;
        }

        private double Distance(double radius, double x, double y, PointF p)
        {
            return Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
        }


        #region Mouse handling

        /// <summary>
        /// The mouse x from the previous drag step, so each move applies only the new offset.
        /// </summary>
        private float dragX = 0.0f;

        /// <summary>
        /// Starts a gesture only from idle and with the left button. The layout here must match
        /// Render or the hit tests will miss the drawn handles.
        /// </summary>
        private void SummaryControl_MouseDown(object sender, MouseEventArgs e)
        {
            float radius = selection.HandleRadius;
            float fontHeight = Fonts.Small.GetHeight() + selection.HandleRadius;
            float w = Width - 2.0f * selection.HandleRadius;
            float h = Height - 2.0f * fontHeight;

            float x = e.X;
            float y = e.Y;

            PointF ul = selection.ComputeHandlePos(Selection.HandleID.UPPER_LEFT, w, radius, fontHeight, h);
            PointF ll = selection.ComputeHandlePos(Selection.HandleID.LOWER_LEFT, w, radius, fontHeight, h);
            PointF ur = selection.ComputeHandlePos(Selection.HandleID.UPPER_RIGHT, w, radius, fontHeight, h);
            PointF lr = selection.ComputeHandlePos(Selection.HandleID.LOWER_RIGHT, w, radius, fontHeight, h);


            if (action == MouseAction.NONE)
            {

                if (e.Button == MouseButtons.Left)
                {
                    // The right handles are tested second, so when a narrow window puts both pairs
                    // within reach, the right stretch wins.
                    if (Nearby(selection.HandleRadius, x, y, ul) || Nearby(selection.HandleRadius, x, y, ll)) action = MouseAction.STRETCH_LEFT;
                    if (Nearby(selection.HandleRadius, x, y, ur) || Nearby(selection.HandleRadius, x, y, lr)) action = MouseAction.STRETCH_RIGHT;
                    if (action == MouseAction.NONE)
                    {
                        // A press inside the shaded rectangle starts a drag. Presses elsewhere
                        // start nothing.
                        if (x >= ul.X && x <= ur.X && y >= ul.Y && y <= ll.Y)
                        {
                            dragX = x;
                            action = MouseAction.DRAG;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linked summaries and plotters catch up only here, on release. Moves during the gesture
        /// only repaint.
        /// </summary>
        private void SummaryControl_MouseUp(object sender, MouseEventArgs e)
        {
            action = MouseAction.NONE;
            Equalize();
        }

        private void SummaryControl_MouseMove(object sender, MouseEventArgs e)
        {
            float radius = selection.HandleRadius;
            float fontHeight = Fonts.Small.GetHeight() + selection.HandleRadius;
            float w = Width - 2.0f * selection.HandleRadius;
            float h = Height - 2.0f * fontHeight;
            float y = fontHeight + h;
            float x = e.X;
            float position;

            if (action == MouseAction.STRETCH_LEFT || action == MouseAction.STRETCH_RIGHT)
            {
                // Converts pixels to a fraction. For example, x 200 with radius 10 and w 380 gives
                // 0.5. A handle cannot be pulled past the opposite one.
                position = (x - radius) / w;

                // left handle
                if (action == MouseAction.STRETCH_LEFT)
                {
                    if (position < selection.End)
                    {
                        selection.Start = position;
                        if (selection.Start < 0.0f) selection.Start = 0.0f;
                    }
                }

                else
                {
                    if (position > selection.Start)
                    {
                        selection.End = position;
                        if (selection.End > 1.0f) selection.End = 1.0f;
                    }
                }

                // Keeps the window at least one percent wide around its middle. For example, 0.500
                // to 0.506 becomes 0.498 to 0.508.
                if (selection.End - selection.Start < 0.01f)
                {
                    float middle = selection.Start + (selection.End - selection.Start) / 2.0f;
                    selection.Start = middle - 0.005f;
                    selection.End = middle + 0.005f;
                }

                Invalidate();
            }
            else if (action == MouseAction.DRAG)
            {
                // the current length
                float length = selection.Length;
                // A drag keeps the length and stops at the edges. For example, length 0.2, Start
                // 0.05 and a delta of -0.1 give a window of 0 to 0.2.
                float delta = (x - dragX) / w;
                dragX = x;
                if (delta < 0.0f)
                {
                    float start = selection.Start + delta;
                    if (start < 0.0f)
                        selection.Start = 0.0f;
                    else
                        selection.Start = start;

                    selection.End = selection.Start + length;
                }
                else
                {
                    float end = selection.End + delta;
                    if (end > 1.0f)
                        selection.End = 1.0f;
                    else
                        selection.End = end;

                    selection.Start = selection.End - length;
                }
                Invalidate();
            }

            // Sent on every move, even without a gesture, so SignalSets must be set. For example,
            // 30 seconds and a window of 0.2 to 0.5 report start 6, end 15 and duration 9.
            SummaryInfo info = new SummaryInfo();
            info.duration = selection.Length * signalSets[0].DurationInSeconds;
            info.start = selection.Start * signalSets[0].DurationInSeconds;
            info.end = selection.End * signalSets[0].DurationInSeconds;
            info.name = SignalSets[0].DetailedName;

            foreach (Listener listener in listeners) listener.Receive(info);

        }

        /// <summary>
        /// Leaving ends the gesture without calling Equalize, so linked windows are not refitted
        /// for that change.
        /// </summary>
        private void SummaryControl_MouseLeave(object sender, EventArgs e)
        {
            action = MouseAction.NONE;
        }

        /// <summary>
        /// Only the sign of the wheel delta counts, so each notch shifts by one nudge. A positive
        /// delta moves the window right.
        /// </summary>
        private void SummaryControl_MouseWheel(object sender, MouseEventArgs e)
        {
            if (action == MouseAction.NONE)
            {
                float range = selection.Length;
                float newStart = selection.Start + nudge * Math.Sign(e.Delta);
                float newEnd = selection.End + nudge * Math.Sign(e.Delta);

                // check for out of bounds
                if (newStart < 0.0f)
                {
                    // An overshoot pins the window to the edge and keeps its length. This path
                    // refreshes plotters but does not call Equalize.
                    selection.End = range;
                    selection.Start = 0.0f;
                }
                else if (newEnd > 1.0f)
                {
                    selection.End = 1.0f;
                    selection.Start = 1.0f - range;
                }
                else
                {
                    selection.End = newEnd;
                    selection.Start = newStart;
                }
                UpdateAll();
            }
        }

        /// <summary>
        /// The bitmap size depends on the control size, so the cache is dropped and replotted at
        /// the new size.
        /// </summary>
        private void SummaryControl_Resize(object sender, EventArgs e)
        {
            graphImage = null;
            Invalidate();
        }

        #endregion

        private void SummaryControl_MouseEnter(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Acts on key release, so each press moves once. Home and End jump to an edge, Left and
        /// Right shift by one nudge, and other keys are ignored.
        /// </summary>
        private void SummaryControl_KeyUp(object sender, KeyEventArgs e)
        {
            bool changed = false;
            if (action == MouseAction.NONE)
            {
                float range = selection.Length;

                float start = selection.Start;
                float end = selection.End;

                switch (e.KeyCode)
                {
                    case Keys.Home:
                        end = selection.Length;
                        start = 0.0f;
                        changed = true;
                        break;
                    case Keys.End:
                        start = 1.0f - selection.Length;
                        end = 1.0f;
                        changed = true;
                        break;
                    case Keys.Left:
                        start = selection.Start - nudge;
                        end = selection.End - nudge;
                        changed = true;
                        break;
                    case Keys.Right:
                        start = selection.Start + nudge;
                        end = selection.End + nudge;
                        changed = true;
                        break;
                }

                // An overshoot pins to the edge and keeps the window length, as the wheel handler
                // does.
                if (changed)
                {
                    if (start < 0.0f)
                    {
                        start = 0.0f;
                        end = range;
                    }
                    if (end > 1.0f)
                    {
                        end = 1.0f;
                        start = 1.0f - range;
                    }
                    selection.Start = start;
                    selection.End = end;

                    UpdateAll();
                }
            }
        }

        /// <summary>
        /// Goes through the SelectAll property, so the view and plotters refresh at once.
        /// </summary>
        private void SummaryControl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            SelectAll = !SelectAll;
        }
    }
}
