/*
 * Holds up to five signal sources and draws them as an XY plot, FFT spectrum, histogram or
 * inclination view, picked by Type. Drawing happens in two stages: UpdateImage renders the sources
 * into a cached SignalView, and painting only copies that view's image onto the control. Setting
 * properties store their value and, when the current view is of the matching kind, push it into
 * the view and re-render. The cached view is shared state: it is locked while rendering or
 * painting, and it is set to null to force a rebuild. Mouse handlers report hover positions to
 * listeners, turn a left-drag on an XY view into magnified subsets, zoom on the wheel and open a
 * settings dialog on right-click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DynamicGraph
{
    public partial class Plotter : Control
    {
        /// <summary>
        /// Created on the first GetControlPanel call. UpdateLegend and Render skip their panel work
        /// while it is still null.
        /// </summary>
        private ControlPanel controlPanel;
        /// <summary>
        /// Stored in client pixels. During a drag its width or height is negative when the pointer
        /// moves left of or above the start point; AdjustMouseSelection turns that into a rectangle
        /// with positive width and height.
        /// </summary>
        private Rectangle mouse_selection;

        // The plotting color mode
        private SignalView.ColorModeType colorMode =
            SignalView.ColorModeType.Default;
        /// <summary>
        /// The setter only invalidates, and painting reuses the existing view image. The new mode
        /// therefore appears only after the next RenderView copies it into the view.
        /// </summary>
        public SignalView.ColorModeType ColorMode
        {
            get { return colorMode; }
            set
            {
                colorMode = value;
                Invalidate();
            }
        }

        // A list of objects to send information to
        List<Listener> listeners = new List<Listener>();
        /// <summary>
        /// A null listener is ignored. Adding the same listener twice is allowed, and it then gets
        /// every message twice.
        /// </summary>
        public void AddListener(Listener listener)
        {
            if (listener != null) listeners.Add(listener);
        }

        // Line and bar styles per signal source
        public static DashStyle[] LineStyles = new DashStyle[] 
            {DashStyle.Solid, DashStyle.Dot, DashStyle.DashDotDot, 
             DashStyle.Dash, DashStyle.DashDot};
        /// <summary>
        /// Kept parallel to LineStyles, with five entries each. AddSignalSource caps the source
        /// count at LineStyles.Length, so the same index is always valid in both arrays.
        /// </summary>
        public static HatchStyle[] BarStyles = new HatchStyle[] 
            { HatchStyle.Plaid, HatchStyle.DarkDownwardDiagonal, 
              HatchStyle.Percent40, HatchStyle.DarkUpwardDiagonal, 
              HatchStyle.SmallGrid };

        // Axis labels
        protected string xLabel = "Time (seconds)";
        /// <summary>
        /// The label setters neither redraw nor touch the view. The values are copied into the view
        /// at the start of the next render.
        /// </summary>
        public string XLabel { get { return xLabel; } set { xLabel = value; } }
        protected string yLabel = "Acceleration (g)";
        public string YLabel { get { return yLabel; } set { yLabel = value; } }
        protected string title = "Graph";
        public string Title { get { return title; } set { title = value; } }

        // Show Power Spectral Density?
        private bool showPSD = false;
        /// <summary>
        /// The view is only updated and re-rendered when the value actually changes and the current
        /// view is an FFT view. Otherwise the value is just stored, and it is used when a new FFT
        /// view is built.
        /// </summary>
        public bool ShowPSD
        {
            get { return showPSD; }
            set
            {
                if (showPSD != value)
                {
                    showPSD = value;
                    if (this.view != null && this.view is SignalViewFFT)
                    {
                        ((SignalViewFFT)this.view).IsPSD = this.showPSD;
                        UpdateImage();
                    }
                }
            }
        }

        // Should the Y-Axis scale dynamically?
        private bool useDynamicScaling = false;
        /// <summary>
        /// Works the same way as ShowPSD, but applies to an existing XY view.
        /// </summary>
        public bool UseDynamicScaling
        {
            get { return useDynamicScaling; }
            set
            {
                if (useDynamicScaling != value)
                {
                    useDynamicScaling = value;
                    if (this.view != null && this.view is SignalViewXY)
                    {
                        ((SignalViewXY)this.view).UseDynamicScaling = 
                            this.useDynamicScaling;
                        UpdateImage();
                    }
                }
            }
        }

        // Should the frequency range be limited?
        private bool limitFrequencyRange = false;
        public bool LimitFrequencyRange
        {
            get { return limitFrequencyRange; }
            set
            {
                if (limitFrequencyRange != value)
                {
                    limitFrequencyRange = value;
                    if (this.view != null && this.view is SignalViewFFT)
                    {
                        ((SignalViewFFT)this.view).LimitFrequencyRange = 
                            this.limitFrequencyRange;
                        UpdateImage();
                    }
                }
            }
        }

        // The frequency range to limit to (if Limit is true)
        private Extrema frequencyRange = new Extrema();
        /// <summary>
        /// Unlike the boolean settings, this setter has no change check, so every assignment
        /// re-renders an FFT view. While LimitFrequencyRange is false, RenderView replaces the
        /// view's range with 0 to largestFreq on every render, so the value stored here only takes
        /// effect once limiting is on.
        /// </summary>
        public Extrema FrequencyRange
        {
            get { return frequencyRange; }
            set
            {
                frequencyRange = value;
                if (this.view != null && this.view is SignalViewFFT)
                {
                    ((SignalViewFFT)this.view).FrequencyRange = 
                        this.frequencyRange;
                    UpdateImage();
                }
            }
        }

        // Should the Y-Axis range be limited?
        private bool limitYAxisRange = false;
        public bool LimitYAxisRange
        {
            get { return limitYAxisRange; }
            set
            {
                if (limitYAxisRange != value)
                {
                    limitYAxisRange = value;
                    if (this.view != null && this.view is SignalViewXY)
                    {
                        ((SignalViewXY)this.view).LimitYAxisRange = 
                            this.limitYAxisRange;
                        UpdateImage();
                    }
                }
            }
        }

        // The Y-Axis range to limit to (if Limit is true)
        private Extrema yAxisRange = new Extrema(0, 1);
        /// <summary>
        /// Has no change check either, so every assignment re-renders an XY view. The range is kept
        /// even while LimitYAxisRange is false.
        /// </summary>
        public Extrema YAxisRange
        {
            get { return yAxisRange; }
            set
            {
                yAxisRange = value;
                if (this.view != null && this.view is SignalViewXY)
                {
                    ((SignalViewXY)this.view).YAxisRange = this.yAxisRange;
                    UpdateImage();
                }
            }
        }

        public enum GraphType
        {
            XYPlot, FFT, Histogram, Inclination
        }

        private GraphType type = GraphType.XYPlot;
        /// <summary>
        /// Setting the type overwrites both axis labels with defaults for FFT, Histogram and
        /// XYPlot, discarding any custom labels. Inclination leaves the labels as they are. The
        /// cached view is not replaced here, so an existing view keeps its old kind until ResetView
        /// or a resize drops it.
        /// </summary>
        public GraphType Type 
        { 
            get { return type; } 
            set { 
                type = value;
                switch(type)
                {
                    case GraphType.FFT:
                        xLabel = "Frequency (Hz)";
                        yLabel = "RMS";
                        break;
                    case GraphType.Histogram:
                        xLabel = "Groups";
                        yLabel = "Counts";
                        break;
                    case GraphType.XYPlot:
                        xLabel = "Time (seconds)";
                        yLabel = "Acceleration (g), Tilt (Degree), Temperature (C)";
                        break;
                } 
            } 
        }

        private List<SignalSource> sources = new List<SignalSource>();
        private SignalView view = null;

        /// <summary>
        /// Counts signals with a positive Duration across all sources. Renderable uses this count
        /// to decide whether there is anything to draw.
        /// </summary>
        private int LiveSignalCount
        {
            get
            {
                int count = 0;
                foreach (SignalSource source in sources)
                {
                    foreach (Signal signal in source.Signals.Signals)
                    {
                        if (signal.Duration > 0.0) count++;
                    }
                }
                return count;
            }
        }

        private bool antialiasing = false;
        public bool Antialiasing 
        { 
            get { return antialiasing; } 
            set { 
                antialiasing = value; 
                Invalidate(); 
            } 
        }

        private bool showtips = false;
        public bool ShowToolTips
        {
            get { return showtips; }
            set { showtips = value; }
        }

        /// <summary>
        /// These delegate types let work be queued onto the control's own thread with BeginInvoke.
        /// Initialize binds the three fields below to UpdateImage, BufferReset and RenderThumbnail.
        /// </summary>
        public delegate void DelegateUpdate();
        public delegate void DelegateBufferReset();
        public delegate SignalView DelegateRenderThumbnail(GraphType type, Size size);

        public DelegateUpdate CallUpdate;
        public DelegateUpdate CallBufferReset;
        public DelegateRenderThumbnail CallRenderThumbnail;

        // Enable threaded render
        public void ThreadedUpdate()
        {
            try
            {
                // BeginInvoke queues UpdateImage on the thread that owns the control and returns
                // at once. If the control's handle hasn't been created yet, the call throws and
                // the message is shown in a box.
                BeginInvoke(CallUpdate);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Does nothing when there are no sources or when the control is 10 pixels or less in
        /// either direction. Otherwise it resets each source's summary, renders into the cached
        /// view and invalidates so that OnPaint copies the new image. Exceptions go to the console
        /// only.
        /// </summary>
        public void UpdateImage()
        {
            try
            {
                if (sources.Count > 0 && Width > 10 && Height > 10)
                {
                    foreach (SignalSource source in sources) source.Signals.Summary.Reset();
                    RenderView();
                    this.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Queues BufferReset on the control's thread, in the same way ThreadedUpdate queues
        /// UpdateImage.
        /// </summary>
        public void ThreadedBufferReset()
        {
            try
            {
                BeginInvoke(CallBufferReset);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Clears the FFT state of every signal in every source. It doesn't re-render.
        /// </summary>
        public void BufferReset()
        {
            foreach (SignalSource source in sources) foreach (Signal signal in source.Signals.Signals)
                    signal.ResetFFT();
        }

        private bool showThumbnails = true;
        public bool ShowThumbnails { get { return showThumbnails; } set { showThumbnails = value; } }

        // Private function for initializing the class; used by the constructors
        private void Initialize(GraphType type)
        {
            // Goes through the Type property rather than the field, so the default axis labels for
            // the type are set as well.
            Type = type;                  // Initialize with the plotting type

            // With double buffering on, each paint is composed off-screen before it is shown,
            // which avoids flicker while dragging or moving the mouse.
            this.DoubleBuffered = true;   // Enable double buffering to correct flashing
            InitializeComponent();        // This is normal object startup code

            // Set up event handlers
            SetStyle(ControlStyles.ResizeRedraw, true);
            // UserPaint makes the control draw itself through OnPaint. ResizeRedraw repaints the
            // whole control after any size change.
            SetStyle(ControlStyles.UserPaint, true);

            // The wheel handler is attached here because the designer code doesn't attach it.
            this.MouseWheel += new MouseEventHandler(Plotter_MouseWheel);
            CallUpdate +=
                new DelegateUpdate(UpdateImage);
            CallBufferReset += new DelegateUpdate(BufferReset);
            CallRenderThumbnail += new DelegateRenderThumbnail(RenderThumbnail);
        }

        // Constructor 1
        public Plotter()
        {
            Initialize(GraphType.XYPlot);
        }

        // Constructor 2 - specify graph type
        public Plotter(GraphType type)
        {
            Initialize(type);
        }

        // Paint the rendered SignalView image onto the control
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Draws the graph first, so that Paint event subscribers called from base.OnPaint draw
            // on top of it.
            Render(pe.Graphics);
            base.OnPaint(pe);
        }
        /// <summary>
        /// The panel is created only once, so the ShowThumbnails value at that moment is the one it
        /// keeps. Later changes to ShowThumbnails don't reach an existing panel. The legend is
        /// refreshed on every call.
        /// </summary>
        public ControlPanel GetControlPanel()
        {
            if (controlPanel == null) controlPanel = new ControlPanel(this, showThumbnails);
            UpdateLegend();
            return controlPanel;
        }

        /// <summary>
        /// True only when every source has a histogram. With no sources at all it is also true.
        /// </summary>
        public bool ShowHistogram
        {
            get
            {
                bool hist = true;
                foreach (SignalSource source in sources)
                    if (!source.HasHistogram) { hist = false; break; }
                return hist;
            }
        }

        /// <summary>
        /// True only when every source has inclination data. With no sources at all it is also
        /// true.
        /// </summary>
        public bool ShowInclination
        {
            get
            {
                bool incl = true;
                foreach (SignalSource source in sources)
                    if (!source.HasInclination) { incl = false; break; }
                return incl;
            }
        }

        // Update the LegendControl
        public void UpdateLegend()
        {
            // The legend is rebuilt from scratch on each call, with one entry per source in the
            // order the sources were added.
            if (controlPanel != null)
            {
                List<LegendSignalSource> sourceList = new List<LegendSignalSource>();
                foreach (SignalSource source in sources)
                    sourceList.Add(source.GetLegendSignalSource());

                controlPanel.SignalLegend.SetSources(sourceList);
                controlPanel.SignalLegend.Invalidate();
            }
        }

        // Add a sources to the list
        public void AddSignalSource(SignalSource source)
        {
            // Accepts at most five sources, and any more are silently dropped. The styles are
            // taken by position: the first source's signals get Solid lines and Plaid bars, the
            // second source's get Dot lines and DarkDownwardDiagonal bars, and so on. Invalidate
            // only repaints the old image; the new source appears after the next UpdateImage.
            if (sources.Count < LineStyles.Length)
            {
                sources.Add(source);
                foreach (Signal signal in source.Signals.Signals)
                {
                    signal.LineStyle = LineStyles[sources.Count - 1];
                    signal.BarStyle = BarStyles[sources.Count - 1];
                }
                UpdateLegend();
                Invalidate();
            }
        }

        // Is this plot able to be rendered?
        public bool Renderable
        {
            get
            {
                return LiveSignalCount > 0;
            }
        }

        /**
         * Return a SignalView that represents a thumbnail of the current view.
         */
        public SignalView ThreadedRenderThumbnail(GraphType type, Size size)
        {
            try
            {
                // EndInvoke blocks the calling thread until the control's thread has run
                // RenderThumbnail, and then returns its result. Any exception is swallowed and
                // null is returned.
                IAsyncResult result = BeginInvoke(CallRenderThumbnail, type, size);
                return (SignalView)EndInvoke(result);
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Builds a new view of the requested type and size each time, leaving the cached view
        /// untouched. When limiting is off, an FFT thumbnail spans 0 to largestFreq. The call
        /// passes true as the second argument of Render, where RenderView passes false.
        /// </summary>
        public SignalView RenderThumbnail(GraphType type, Size size)
        {
            SignalView newview = null;
            switch (type)
            {
                case GraphType.XYPlot:
                    SignalViewXY newplot = new SignalViewXY(size);
                    newplot.UseDynamicScaling =
                        this.useDynamicScaling;
                    newplot.LimitYAxisRange = this.limitYAxisRange;
                    newplot.YAxisRange = this.yAxisRange;
                    newview = newplot;
                    break;
                case GraphType.FFT:
                    SignalViewFFT newfft = new SignalViewFFT(size, this.showPSD);
                    newfft.LimitFrequencyRange = this.limitFrequencyRange;
                    newfft.FrequencyRange = limitFrequencyRange ? frequencyRange : new Extrema(0, largestFreq());
                    newview = newfft;
                    break;
                case GraphType.Histogram:
                    newview = new SignalViewHistogram(size);
                    break;
                case GraphType.Inclination:
                    newview = new SignalViewInclination(size);
                    break;
            }
            lock (newview)
            {
                newview.ColorMode = ColorMode;
                newview.Antialiasing = Antialiasing;
                newview.XLabel = xLabel;
                newview.YLabel = yLabel;
                newview.Title = title;

                newview.Render(sources, true);
            }

            return newview;
        }

        // Render the signal information to a SignalView object
        private SignalView RenderView()
        {
            // The cached view is built lazily from the current Type, Size and settings, and it is
            // reused until ResetView or Plotter_Resize sets it to null. After creation, the
            // settings only reach the view through the property setters.
            if (view == null)
            {
                switch (type)
                {
                    case GraphType.XYPlot:
                        SignalViewXY newplot = new SignalViewXY(Size);
                        newplot.UseDynamicScaling =
                            this.useDynamicScaling;
                        newplot.LimitYAxisRange = this.limitYAxisRange;
                        newplot.YAxisRange = this.yAxisRange;
                        view = newplot;
                        break;
                    case GraphType.FFT:
                        SignalViewFFT newfft = new SignalViewFFT(Size, this.showPSD);
                        newfft.LimitFrequencyRange = this.limitFrequencyRange;
                        newfft.FrequencyRange = this.frequencyRange;
                        view = newfft;
                        break;
                    case GraphType.Histogram:
                        view = new SignalViewHistogram(Size);
                        break;
                    case GraphType.Inclination:
                        view = new SignalViewInclination(Size);
                        break;
                }
            }

            // This takes the same lock that Render, ResetView and Plotter_Resize use, so the view
            // object is not painted or dropped halfway through a render.
            lock (view)
            {
                // While limiting is off, the FFT range is recomputed on every render so it follows
                // whichever signals are enabled. For example, with an enabled 1000 Hz signal the
                // range becomes 0 to 500.
                if (!limitFrequencyRange) 
                    if (view.GetType() == typeof(SignalViewFFT))
                    {
                        ((SignalViewFFT)view).FrequencyRange = new Extrema(0, largestFreq());
                    }


                // Colour mode, antialiasing and labels are copied on every render. This is how
                // setters that only store a value, such as XLabel or ColorMode, take effect.
                view.ColorMode = ColorMode;
                view.Antialiasing = Antialiasing;
                view.XLabel = xLabel;
                view.YLabel = yLabel;
                view.Title = title;

                view.Render(sources, false);
            }

            return view;
        }
        /// <summary>
        /// Builds a separate view of the given size, in the same way as RenderThumbnail but without
        /// a lock and with false as the Render flag. Only the image is returned; the cached view is
        /// not touched.
        /// </summary>
        private Image RenderImage(int w, int h)
        {
            SignalView newview = null;
            Size size = new Size(w, h);
            switch (type)
            {
                case GraphType.XYPlot:
                    SignalViewXY newplot = new SignalViewXY(size);
                    newplot.UseDynamicScaling =
                        this.useDynamicScaling;
                    newplot.LimitYAxisRange = this.limitYAxisRange;
                    newplot.YAxisRange = this.yAxisRange;
                    newview = newplot;
                    break;
                case GraphType.FFT:
                    SignalViewFFT newfft = new SignalViewFFT(size, this.showPSD);
                    newfft.LimitFrequencyRange =
                        this.limitFrequencyRange;
                    newfft.FrequencyRange =
                        limitFrequencyRange ? frequencyRange : new Extrema(0, largestFreq());
                    newview = newfft;
                    break;
                case GraphType.Histogram:
                    newview = new SignalViewHistogram(size);
                    break;
                case GraphType.Inclination:
                    newview = new SignalViewInclination(size);
                    break;
            }

            newview.ColorMode = ColorMode;
            newview.Antialiasing = Antialiasing;
            newview.XLabel = xLabel;
            newview.YLabel = yLabel;
            newview.Title = title;

            newview.Render(sources, false);

            return newview.Image;
        }

        /// <summary>
        /// Composes a fixed 1366 by 768 PNG with the graph on the left and the legend on the right.
        /// The graph gets the width left after the legend, minus 10. For example, a legend 200
        /// pixels wide gives a graph of 1156 by 758, with the legend drawn at x = 1157, y = 30.
        /// This needs the control panel to exist, because the legend image is taken from it.
        /// </summary>
        public void ExportImage(string filename)
        {
            int width = 1366;
            int height = 768;
            using Bitmap b = new Bitmap(width, height);
            using Graphics gb = Graphics.FromImage(b);
            Bitmap legendimage = controlPanel.SignalLegend.GetImage(gb);
            using Image image =
                RenderImage(width - legendimage.Width - 10, height - 10);
            // The whole canvas is filled with the control's back colour first, so any area the
            // graph and legend don't cover matches the control.
            using (SolidBrush back = new SolidBrush(this.BackColor)) gb.FillRectangle(back, 0, 0, width, height);
            gb.DrawImage(image, 0, 0);
            gb.DrawImage(legendimage, image.Width + 1, 30);
            b.Save(filename, ImageFormat.Png);
        }

        /// <summary>
        /// Returns a copy with positive width and height, without changing the stored selection.
        /// For example, X = 300 and Width = -100 become X = 200 and Width = 100. When no drag is in
        /// progress the stored rectangle is returned unchanged.
        /// </summary>
        public Rectangle AdjustMouseSelection()
        {
            if (mouse_dragging == true)
            {
                if (mouse_selection.Width < 0 || mouse_selection.Height < 0)
                {

                    int x, y, w, h;
                    if (mouse_selection.Width < 0)
                    {
                        x = mouse_selection.X + mouse_selection.Width;
                        w = -mouse_selection.Width;
                    }
                    else { x = mouse_selection.X; w = mouse_selection.Width; }
                    if (mouse_selection.Height < 0)
                    {
                        y = mouse_selection.Y + mouse_selection.Height;
                        h = -mouse_selection.Height;
                    }
                    else { y = mouse_selection.Y; h = mouse_selection.Height; }

                    return new Rectangle(x, y, w, h);
                }
            }
            return mouse_selection;
        }

        /// <summary>
        /// Only copies the cached image at the origin and never renders. When the view is null,
        /// nothing of the graph is drawn. During a drag, the selection is overlaid as a
        /// half-transparent (alpha 128) lavender fill with a solid edge. Every paint also refreshes
        /// the control panel's thumbnails.
        /// </summary>
        public void Render(Graphics g)
        {
            if (this.view != null)
            {
                lock (this.view)
                {
                    g.DrawImage(this.view.Image, 0, 0);
                    if (mouse_dragging == true)
                    {
                        Rectangle r = AdjustMouseSelection();
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(128, Color.Lavender))) g.FillRectangle(fill, r);
                        using (Pen edge = new Pen(Color.Lavender)) g.DrawRectangle(edge, r);
                    }
                    if(controlPanel != null) controlPanel.UpdateThumbnails();
                }
            }
        }

        // Reset the view so that the next time, it's re-rendered from scratch
        public void ResetView()
        {
            // Dropping the view makes the next RenderView rebuild it with the current Type, Size
            // and settings. The dialog handlers call this after changing settings.
            if (view != null)
            {
                lock (view)
                {
                    this.view = null;
                }
            }
        }

        /// <summary>
        /// The old view was built for the old size, so it is dropped. Until the next UpdateImage
        /// builds a new one, Render has nothing to draw.
        /// </summary>
        private void Plotter_Resize(object sender, EventArgs e)
        {
            if (view != null)
            {
                lock (view)
                {
                    // Not to thread-safe when resizing
                    this.view = null;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Set by MouseDown and cleared by MouseUp and MouseLeave. Render and AdjustMouseSelection
        /// read it to decide whether a selection is active.
        /// </summary>
        bool mouse_dragging = false;

        private void Plotter_MouseDown(object sender, MouseEventArgs e)
        {
            // A drag starts only with the left button, on an XY view, when there is at least one
            // source, the first source isn't collecting and the control is larger than 10 pixels
            // each way.
            if (e.Button == MouseButtons.Left &&
                view != null &&
                view is SignalViewXY &&
                sources.Count > 0 &&
                sources[0].Collecting == false &&
                Width > 10 && Height > 10)
            {
                mouse_selection = new Rectangle();
                mouse_selection.X = e.X;
                mouse_selection.Y = e.Y;
                mouse_selection.Width = 0;
                mouse_selection.Height = 0;
                mouse_dragging = true;
            }
        }

        /// <summary>
        /// A selection smaller than 10 pixels in either direction is treated as a click and
        /// cancelled. Otherwise it is normalised and turned into fractions of the graph area.
        /// </summary>
        private void Plotter_MouseUp(object sender, MouseEventArgs e)
        {
            if (mouse_dragging == true)
            {
                // Calculate the width and height
                mouse_selection.Width = e.X - mouse_selection.X;
                mouse_selection.Height = e.Y - mouse_selection.Y;

                // Check the size of the selection
                if (Math.Abs(mouse_selection.Width) < 10 ||
                    Math.Abs(mouse_selection.Height) < 10)
                {
                    // If it's too small, cancel
                    mouse_dragging = false;
                    Invalidate();
                }
                else
                {

                    // Turn the selection into a nice rectangle with non-negative width/height
                    mouse_selection = this.AdjustMouseSelection();

                    if (view != null)
                    {
                        Rectangle frame = view.GetGraphRectangle();

                        // Pixel positions become fractions of the graph width. For example, with
                        // frame.X = 50, frame.Width = 500 and a selection at X = 150 and 100 px wide, this
                        // gives left 0.2 and right 0.4.
                        double left =
                            (double)(mouse_selection.X - frame.X) / frame.Width;
                        double right =
                            (double)(mouse_selection.X +
                                mouse_selection.Width - frame.X) / frame.Width;

                        // Swap if necessary
                        if (left > right) { double temp = left; left = right; right = temp; }

                        // The selected fraction of the first source's duration. For example, going
                        // from 0.2 to 0.4 of a 60-second record gives 12 seconds. Anything of 0.1
                        // seconds or less is ignored, although the drag still ends.
                        double duration = (right - left) * sources[0].Signals.DurationInSeconds;

                        // We want at least 1/10 second to be selected
                        if (duration > 0.1)
                        {

                            double top =
                                mouse_selection.Bottom;
                            double bottom =
                                mouse_selection.Top;

                            double bottom_edge = frame.Y - frame.Height;

                            double y_top =
                                1.0 - (top - bottom_edge) / frame.Height;
                            double y_bottom =
                                1.0 - (bottom - bottom_edge) / frame.Height;

                            // Swap
                            if (y_top > y_bottom)
                            {
                                double temp = y_top;
                                y_top = y_bottom;
                                y_bottom = temp;
                            }

                            // Every source is cut with the same four fractions. Each listener gets
                            // the whole list of subsets, followed by a position update for (0, 0).
                            List<SignalSource> selected = new List<SignalSource>();
                            foreach (SignalSource source in sources)
                                selected.Add(source.GetMagnifiedSubset(left, right, y_top, y_bottom));
                            foreach (Listener listener in listeners)
                            {
                                listener.Display(selected);
                                listener.Receive(view.SetMousePosition(0, 0));
                            }
                        }

                        // The drag ends and the overlay is repainted away, whether or not
                        // listeners were notified.
                        mouse_dragging = false;
                        Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// While dragging, this moves the far corner of the selection. Otherwise it sends the hover
        /// position to each listener. In both cases UpdateImage re-renders the whole view on every
        /// move event.
        /// </summary>
        private void Plotter_MouseMove(object sender, MouseEventArgs e)
        {
            if (sources.Count > 0 && sources[0].IsCollecting == false)
            {
                if (view != null)
                {
                    if (mouse_dragging == true)
                    {
                        mouse_selection.Width = e.X - mouse_selection.X;
                        mouse_selection.Height = e.Y - mouse_selection.Y;
                    }
                    else
                    {
                        foreach (Listener listener in listeners)
                            listener.Receive(view.SetMousePosition(e.X, e.Y));
                    }
                    UpdateImage();
                }
            }
        }

        /// <summary>
        /// Leaving the control cancels any drag without notifying listeners, and sends them a
        /// position update for (0, 0).
        /// </summary>
        private void Plotter_MouseLeave(object sender, EventArgs e)
        {
            mouse_dragging = false;
            if (view != null)
            {
                foreach (Listener listener in listeners)
                    listener.Receive(view.SetMousePosition(0, 0));
            }
        }

        /// <summary>
        /// Only the first source's summary is zoomed. A positive wheel delta zooms in, and zero or
        /// a negative delta zooms out.
        /// </summary>
        private void Plotter_MouseWheel(object sender, MouseEventArgs e)
        {
            if (sources.Count > 0 && sources[0].Collecting == false)
            {
                if (view != null)
                {
                    if (e.Delta > 0)
                        sources[0].Signals.Summary.Zoom(SummaryControl.ZoomDirection.In);
                    else
                        sources[0].Signals.Summary.Zoom(SummaryControl.ZoomDirection.Out);
                }
            }
        }

        /// <summary>
        /// Right-clicking opens a modal settings dialog for XY and FFT graphs. Histogram and
        /// Inclination graphs do nothing.
        /// </summary>
        private void Plotter_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                switch (type)
                {
                    case GraphType.XYPlot:
                        SignalViewXYForm viewxyform = new SignalViewXYForm();
                        viewxyform.XLabel = this.XLabel;
                        viewxyform.YLabel = this.YLabel;
                        viewxyform.Title = this.Title;
                        viewxyform.UseDynamicScaling = this.UseDynamicScaling;
                        viewxyform.YAxisMinimum = this.YAxisRange.min;
                        viewxyform.YAxisMaximum = this.YAxisRange.max;
                        viewxyform.LimitYAxisRange = this.LimitYAxisRange;
                        viewxyform.ShowDialog();
                        if (!viewxyform.Cancelled)
                        {
                            this.Title = viewxyform.Title;
                            this.XLabel = viewxyform.XLabel;
                            this.YLabel = viewxyform.YLabel;
                            // These assignments may already re-render through the setters.
                            // ResetView then discards the view, and ThreadedUpdate rebuilds it
                            // with all the new settings applied when it is created.
                            this.UseDynamicScaling = viewxyform.UseDynamicScaling;
                            this.YAxisRange =
                                new Extrema(viewxyform.YAxisMinimum,
                                            viewxyform.YAxisMaximum);
                            this.LimitYAxisRange = viewxyform.LimitYAxisRange;
                            ResetView();
                            ThreadedUpdate();
                        }
                        break;
                    case GraphType.FFT:
                        SignalViewFFTForm viewfftform = new SignalViewFFTForm();
                        viewfftform.XLabel = this.XLabel;
                        viewfftform.YLabel = this.YLabel;
                        viewfftform.Title = this.Title;
                        // The dialog shows the range actually in use: the stored range when
                        // limiting is on, and 0 to largestFreq otherwise.
                        viewfftform.FrequencyMinimum = limitFrequencyRange ? FrequencyRange.min : 0;
                        viewfftform.FrequencyMaximum = limitFrequencyRange ? FrequencyRange.max : largestFreq();
                        viewfftform.LimitFrequencyRange = this.LimitFrequencyRange;
                        viewfftform.DisplayedSignalFreqMin = 0;
                        viewfftform.DisplayedSignalFreqMax = largestFreq();
                        viewfftform.ShowDialog();
                        if (!viewfftform.Cancelled)
                        {
                            this.Title = viewfftform.Title;
                            this.XLabel = viewfftform.XLabel;
                            this.YLabel = viewfftform.YLabel;
                            this.FrequencyRange =
                                new Extrema(viewfftform.FrequencyMinimum,
                                            viewfftform.FrequencyMaximum);
                            this.LimitFrequencyRange = viewfftform.LimitFrequencyRange;
                            ResetView();
                            ThreadedUpdate();
                        }
                        break;
                    case GraphType.Histogram:
                        break;
                    case GraphType.Inclination:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the highest Nyquist frequency (Hertz / 2) among the enabled signals. For
        /// example, enabled signals at 100 Hz and 400 Hz give 200. With no enabled signals or no
        /// sources it returns 0.
        /// </summary>
        public double largestFreq()
        {
            double largest = 0;
            foreach (SignalSource source in sources)
            {
                foreach (Signal signal in source.Signals.Signals)
                {
                    if (signal.Enabled) if (signal.Hertz / 2 > largest) largest = signal.Hertz / 2;
                }
            }
            return largest;
        }
    }
}
