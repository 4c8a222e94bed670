/*
 * Drives DynamicGraph's window end to end. The constructor writes a 20 s, two-channel file into a
 * fresh temp folder, and each test opens it with GraphExample.Open in a GraphWindow of fixed size.
 * Mouse input reaches controls through their protected On handlers via reflection, Pump lets
 * queued messages run after each step, and Shot renders the plotter into a bitmap whose pixels
 * Find counts by colour. xUnit builds a new instance per test, so every test has its own folder
 * and list of forms, both removed by Dispose. Pixel positions assume a plot area from x 80 to
 * Width - 40 and from y 40 to Height - 60.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dormelia.Utils;
using DynamicGraph;
using Example;
using Xunit;

namespace Dormelia.Tests
{
    /// <summary>
    /// DynamicGraph's jobs in the window the example's graph command opens (under Xvfb). Modal
    /// dialogs (colour, plot settings, a save into a missing folder) are checked by hand; message
    /// boxes are answered by AnswerMessageBoxes.
    /// </summary>
    public class GraphJobTests : IDisposable
    {
        const int N = 2000;                 // 20 s at 100 Hz
        /// <summary>
        /// Unique folder per instance, so tests never share data.snsr or the files exported beside
        /// it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "graphjobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every window or dialog a test creates is added here so Dispose releases it even when an
        /// assertion fails.
        /// </summary>
        readonly List<Form> forms = new List<Form>();

        /// <summary>
        /// Listener that keeps the cursor texts and the source lists the plotter hands out for
        /// display; the other callbacks do nothing.
        /// </summary>
        class Recorder : DynamicGraph.Listener
        {
            public List<string> Texts = new List<string>();
            public List<List<SignalSource>> Displays = new List<List<SignalSource>>();
            public void Receive(string text) { Texts.Add(text); }
            public void Receive(SummaryInfo info) { }
            public void Receive(GraphInfo info) { }
            public void GraphErrorHandler(string text) { }
            public void Display(List<SignalSource> sources) { Displays.Add(sources); }
            public void Command(ListenerCommand command) { }
        }

        public GraphJobTests()
        {
            Directory.CreateDirectory(dir);
            // "Accel X": a 10 Hz sine; "Ramp": i / 100
            SnsrBlock block = new SnsrBlock();
            // Both channels share one start time and a 100 Hz rate, so sample i of each is i / 100
            // s in: the sine repeats every 10 samples and the ramp ends at 19.99.
            SnsrChannel sine = new SnsrChannel("Accel X") { SampleRate = 100, TimeStamp = new DateTime(2020, 1, 1) };
            SnsrChannel ramp = new SnsrChannel("Ramp") { SampleRate = 100, TimeStamp = sine.TimeStamp };
            for (int i = 0; i < N; i++)
            {
                sine.Data.Add(Math.Sin(2 * Math.PI * 10 * i / 100.0));
                ramp.Data.Add(i / 100.0);
            }
            block.Channels.Add(sine);
            block.Channels.Add(ramp);
            SnsrFileWriter writer = new SnsrFileWriter();
            writer.Open(Path.Combine(dir, "data.snsr"));
            // The second argument is the compression flag; the writer is closed before any test
            // opens the file.
            writer.WriteBlock(block, true);
            writer.Close();
        }

        public void Dispose()
        {
            foreach (Form form in forms) form.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The fixed 1000 x 650 client size keeps the pixel positions the tests compute stable;
        /// Show then Pump lets layout and the first paint finish. A video path, when given, goes to
        /// the window for ShowVideo.
        /// </summary>
        GraphWindow Open(string video = null)
        {
            StaticSignalSource source = GraphExample.Open(Path.Combine(dir, "data.snsr"));
            GraphWindow window = new GraphWindow(new List<SignalSource> { source }, source.Signals.Summary, video);
            window.ClientSize = new Size(1000, 650);
            forms.Add(window);
            window.Show();
            Pump();
            return window;
        }

        static void Pump()
        {
            // About 100 ms of message processing: twenty DoEvents calls 5 ms apart, so queued
            // paints, invokes and 100 ms timers get to run.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); }
        }

        static void Mouse(Control control, string what, int x, int y, MouseButtons button = MouseButtons.Left, int delta = 0)
        {
            // OnMouseDown, OnMouseMove and the like are protected, so they are found by name
            // through reflection; the event args carry a click count of 1 and the wheel delta.
            typeof(Control).GetMethod("On" + what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, delta) });
            Pump();
        }

        static void Drag(Control control, int x1, int y1, int x2, int y2)
        {
            // Down, a move to the midpoint, a move to the end, then up, each followed by Pump, so
            // the control sees the drag in two steps.
            Mouse(control, "MouseDown", x1, y1);
            Mouse(control, "MouseMove", (x1 + x2) / 2, (y1 + y2) / 2, MouseButtons.None);
            Mouse(control, "MouseMove", x2, y2, MouseButtons.None);
            Mouse(control, "MouseUp", x2, y2);
        }

        static Bitmap Shot(Plotter plotter)
        {
            // Renders through Plotter.Render into an off-screen bitmap of the plotter's size
            // instead of capturing the screen.
            Bitmap image = new Bitmap(plotter.Width, plotter.Height);
            using (Graphics g = Graphics.FromImage(image)) plotter.Render(g);
            return image;
        }

        /// <summary>Pixels of that colour: count, leftmost and rightmost column, top and bottom row, column of the top.</summary>
        static int[] Find(Bitmap image, Color color)
        {
            // With no match the result is count 0, left int.MaxValue and right, bottom and topX
            // -1. Rows run top-down, so bottom is the last matching row and topX the leftmost
            // match in the first one.
            int count = 0, left = int.MaxValue, right = -1, top = int.MaxValue, bottom = -1, topX = -1;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    if (image.GetPixel(x, y).ToArgb() == color.ToArgb())
                    {
                        count++;
                        left = Math.Min(left, x); right = Math.Max(right, x); bottom = y;
                        if (y < top) { top = y; topX = x; }
                    }
            return new[] { count, left, right, top, bottom, topX };
        }

        static bool Same(Bitmap a, Bitmap b)
        {
            // Compares every second pixel of every second row, a quarter of the image, reading b
            // at a's coordinates, so b must be at least as large as a.
            for (int y = 0; y < a.Height; y += 2)
                for (int x = 0; x < a.Width; x += 2)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
            return true;
        }

        /// <summary>Presses OK on each message box shown while the timer runs.</summary>
        static System.Windows.Forms.Timer AnswerMessageBoxes()
        {
            // Every 100 ms, forms whose type is named MessageBoxForm get DialogResult OK through
            // BeginInvoke; the caller disposes the returned timer, which stops it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    box.BeginInvoke((MethodInvoker)delegate { box.DialogResult = DialogResult.OK; });
            };
            timer.Start();
            return timer;
        }

        /// <summary>Frequency under the highest point of that colour in a full-size FFT view.</summary>
        static double PeakHertz(Bitmap image, Color color, double maxHertz)
        {
            // Maps the column of the colour's topmost pixel across the plot area (x 80 to Width -
            // 40) onto 0..maxHertz: at a width of 1000, column 520 gives 440 / 880 * 50 = 25 Hz.
            return (Find(image, color)[5] - 80.0) / (image.Width - 120.0) * maxHertz;
        }

        [Fact]
        public void XyPlotFollowsTheSummaryDragStretchAndWheelAndReportsTheCursor()
        {
            GraphWindow window = Open();
            Plotter plotter = window.Plotter;
            SummaryControl summary = window.Summary;
            Recorder recorder = new Recorder();
            plotter.AddListener(recorder);
            Bitmap before = Shot(plotter);
            Assert.True(Find(before, Color.Red)[0] > 100);
            Assert.True(Find(before, Color.Blue)[0] > 100);

            // selection 0..0.1 is 0..2 s; the middle of the plot is 1 s, sample 100
            Mouse(plotter, "MouseMove", 80 + (plotter.Width - 120) / 2, 200, MouseButtons.None);
            Assert.StartsWith("Starting at 1.000s:", recorder.Texts.Last());
            Assert.Contains("Ramp = 1.0000", recorder.Texts.Last());

            // The summary's track is inset 10 px on each side, and row top holds the stretch
            // handles; dragging the middle of 0..0.1 by 0.3 of the width moves the whole selection
            // to 0.3..0.4.
            float w = summary.Width - 20, top = Fonts.Small.GetHeight() + 10;
            Drag(summary, (int)(10 + w * 0.05), summary.Height / 2, (int)(10 + w * 0.35), summary.Height / 2);
            Assert.InRange(summary.Start, 0.29f, 0.31f);
            Assert.InRange(summary.Length, 0.099f, 0.101f);
            Bitmap dragged = Shot(plotter);
            Assert.False(Same(before, dragged));

            // Grabbing the end on the handle row and pulling it to 0.6 stretches the selection to
            // 0.3..0.6, with its start unchanged.
            Drag(summary, (int)(10 + w * summary.End), (int)top, (int)(10 + w * 0.6), (int)top);
            Assert.InRange(summary.End, 0.59f, 0.61f);
            Assert.InRange(summary.Start, 0.29f, 0.31f);
            Bitmap stretched = Shot(plotter);
            Assert.False(Same(dragged, stretched));

            // One wheel notch (delta 120) over the plot narrows 0.3 to 0.28, 5.6 s of the 20.
            Mouse(plotter, "MouseWheel", 300, 200, MouseButtons.None, 120);
            Assert.InRange(summary.Length, 0.279f, 0.281f);
            Bitmap wheeled = Shot(plotter);
            Assert.False(Same(stretched, wheeled));

            // 5.6 s shown: the time grid lines stand 0.5 s of data apart
            double width = plotter.Width - 120, height = plotter.Height - 100;
            // A column counts as a grid line when more than half of the plot's rows are Gainsboro;
            // starting at 81 and stopping short of the right edge leaves out the frame.
            List<int> grid = Enumerable.Range(81, (int)width - 2).Where(x => Enumerable.Range(40, (int)height)
                .Count(y => wheeled.GetPixel(x, y).ToArgb() == Color.Gainsboro.ToArgb()) > height / 2).ToList();
            Assert.True(grid.Count >= 10);
            foreach (int x in grid)
            {
                double halves = (x - grid[0]) / width * summary.Length * 20 * 2;
                Assert.InRange(halves - Math.Round(halves), -0.03, 0.03);
            }

            // capped at 0.5, the plot spans -0.5..0.5: the ramp (0..2 in 0..2 s) leaves at the top
            summary.Start = 0; summary.End = 0.1f;
            summary.SignalSets[0].RangeCap = 0.5;
            summary.SignalSets[0].RangeCapped = true;
            // After the redraw with the cap, the blue trace's top row must be 40, the plot's upper
            // edge.
            plotter.UpdateImage();
            Assert.Equal(40, Find(Shot(plotter), Color.Blue)[3]);

            // a flat -2 over 12000 s on a 1400 px wide view: the time ticks end, y tick labels show
            SignalSet flat = new SignalSet("flat");
            Signal level = new Signal("level", 1, Color.Red, true);
            // 12000 samples at 1 Hz, stamped one second apart, all at -2.
            level.Append(Enumerable.Range(0, 12000).Select(i => new timestampedDouble(i * 10000000L, -2)).ToList());
            flat.AddSignal(level);
            flat.Summary = new SummaryControl();
            flat.Summary.End = 1.0f;
            SignalViewXY xy = new SignalViewXY(new SizeF(1400, 400));
            // Render runs on a worker with a 10 s limit, so a render that never returns fails the
            // test instead of hanging the run; some DarkBlue must appear above row 340 of the 400
            // px image.
            Assert.True(System.Threading.Tasks.Task.Run(() => xy.Render(new List<SignalSet> { flat }, false)).Wait(10000));
            Assert.True(Find(xy.Image, Color.DarkBlue)[3] < 340);

            // values spanning hundreds of units: the frame stays on the handles' rows
            Signal ramp = summary.SignalSets[0].Signals[1];
            // Ramp values times 100 (0 to 1999) replace its samples through Clear and Append; the
            // summary is then reset and rendered off-screen.
            List<timestampedDouble> big = ramp.RawData.Select(d => new timestampedDouble(d.timeStamp, d.data * 100)).ToList();
            ramp.Clear();
            ramp.Append(big);
            summary.Reset();
            Bitmap overview = new Bitmap(summary.Width, summary.Height);
            using (Graphics g = Graphics.FromImage(overview)) summary.Render(g);
            // The rows checked are top and about Height - top, where the handles sit; each must be
            // black across more than half the width.
            foreach (int y in new[] { (int)top, (int)top + (int)(summary.Height - 2 * top) })
                Assert.True(Enumerable.Range(0, overview.Width).Count(x => overview.GetPixel(x, y).ToArgb() == Color.Black.ToArgb()) > overview.Width / 2);
        }

        [Fact]
        public void ThumbnailsSwitchThePlotToFftWithThePeakAtTheSignalFrequencyAndToHistogram()
        {
            GraphWindow window = Open();
            Plotter plotter = window.Plotter;
            window.Summary.End = 1.0f;
            plotter.UpdateImage();
            // Thumbnails are the panel's controls apart from the legend; indexes 1, 2 and 3 are
            // clicked as FFT, histogram and inclination, as the asserted types confirm.
            List<Control> thumbnails = window.Panel.Controls.Cast<Control>().Where(c => !(c is Legend)).ToList();

            // the FFT thumbnail spreads 0..50 Hz over its width
            int[] fft = Find(plotter.RenderThumbnail(Plotter.GraphType.FFT, new Size(160, 100)).Image, Color.Red);
            // Red must span more than 80 of the 160 columns.
            Assert.True(fft[2] - fft[1] > 80);

            // OnClick is protected, so the click goes through reflection; 50 Hz, half the 100 Hz
            // rate, is the top of the FFT axis.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(thumbnails[1], new object[] { EventArgs.Empty });
            Assert.Equal(Plotter.GraphType.FFT, plotter.Type);
            Assert.InRange(PeakHertz(Shot(plotter), Color.Red, 50), 9.5, 10.5);
            // limited to 60..80 Hz, above the 50 Hz Nyquist frequency: no trace
            plotter.LimitFrequencyRange = true;
            plotter.FrequencyRange = new Extrema(60, 80);
            Assert.Equal(0, Find(Shot(plotter), Color.Red)[0]);
            plotter.LimitFrequencyRange = false;

            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(thumbnails[2], new object[] { EventArgs.Empty });
            Assert.Equal(Plotter.GraphType.Histogram, plotter.Type);
            Assert.True(Find(Shot(plotter), Color.Red)[0] > 1000);
            Assert.False(thumbnails[3].Visible);    // a static source has no inclination

            // drawing a view with an empty list of sets leaves just its background
            foreach (Plotter.GraphType type in new[] { Plotter.GraphType.XYPlot, Plotter.GraphType.Histogram, Plotter.GraphType.Inclination })
                plotter.RenderThumbnail(type, new Size(160, 100)).Render(new List<SignalSet>(), true);
        }

        [Fact]
        public void LegendClickTogglesASignalAndColourAndFiltersShowInPlotAndLegend()
        {
            GraphWindow window = Open();
            Plotter plotter = window.Plotter;
            Legend legend = window.Panel.SignalLegend;
            // First signal of the legend's first source, Accel X, whose Enabled flag the legend
            // clicks change.
            Signal sine = window.Plotter.GetControlPanel().SignalLegend.GetSources()[0].GetSource().Signals.Signals[0];
            Bitmap legendImage;
            using (Graphics g = legend.CreateGraphics()) legendImage = legend.GetImage(g);
            Assert.True(Find(legendImage, Color.Red)[0] > 0);

            // rows: source, category, Accel X, Ramp
            int row = legend.Margin.Top + 2 * legend.Font.Height + 2;
            Mouse(legend, "MouseClick", 20, row);
            Assert.False(sine.Enabled);
            Assert.Equal(0, Find(Shot(plotter), Color.Red)[0]);
            Mouse(legend, "MouseClick", 20, row);
            Assert.True(sine.Enabled);
            // Extent of the unfiltered red trace, kept for comparison with the filtered one.
            int[] full = Find(Shot(plotter), Color.Red);
            Assert.True(full[0] > 100);

            // what SignalProperties' Accept does
            sine.Color = Color.Green;
            // FilterLowPass(5, 100, 100) cuts at 5 Hz and keeps the 100 Hz rate; the green trace's
            // height, bottom minus top row, must shrink below a quarter of the red one's.
            sine.Filters = new List<Filter> { new FilterLowPass(5, 100, 100) };
            plotter.UpdateImage();
            Pump();
            int[] filtered = Find(Shot(plotter), Color.Green);
            Assert.True(filtered[4] - filtered[3] < (full[4] - full[3]) / 4);    // the 10 Hz tone is gone
            // Legend redrawn off-screen: the new colour must appear and red must be gone.
            using (Graphics g = legend.CreateGraphics()) legendImage = legend.GetImage(g);
            Assert.True(Find(legendImage, Color.Green)[0] > 0);
            Assert.Equal(0, Find(legendImage, Color.Red)[0]);
            Assert.Equal("Accel X (LP 5 Hz)", sine.DetailedName);

            // Accept keeps filters the dialog does not list: at a 10 Hz rate, a 25 Hz cutoff at 100 Hz
            foreach (Signal tilt in new[] { new Signal("Tilt X", 10, Color.Teal, true), new Signal("Tilt Y", 100, Color.Teal, true) })
            {
                // Each signal gets one low-pass at a quarter of its own rate; pressing Accept
                // without edits must not cancel and must leave that cutoff as it was.
                tilt.Filters = new List<Filter> { new FilterLowPass(tilt.Hertz / 4, tilt.Hertz, tilt.Hertz) };
                SignalProperties properties = new SignalProperties(tilt);
                forms.Add(properties);
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(properties.Controls.Find("buttonAccept", true)[0], new object[] { EventArgs.Empty });
                Assert.False(properties.Cancelled);
                Assert.Equal(tilt.Hertz / 4, tilt.Filters.Single().CutoffHertz);
            }
        }

        [Fact]
        public void DragOverTheXyPlotInAnyDirectionHandsOneMagnifiedSourceHoldingTheWindow()
        {
            GraphWindow window = Open();
            Plotter plotter = window.Plotter;
            Recorder recorder = new Recorder();
            plotter.AddListener(recorder);
            // The box spans 1/4 to 1/2 of the plot's width and 85% to 98% of its height; the
            // second drag covers the same box from the opposite corner.
            int x1 = 80 + (plotter.Width - 120) / 4, x2 = 80 + (plotter.Width - 120) / 2;
            int y1 = 40 + (int)((plotter.Height - 100) * 0.85), y2 = 40 + (int)((plotter.Height - 100) * 0.98);
            Drag(plotter, x1, y1, x2, y2);
            Drag(plotter, x2, y2, x1, y1);

            // Each drag hands the listener one list holding a single source, and both must carry
            // identical data.
            Assert.Equal(2, recorder.Displays.Count);
            List<Signal> down = recorder.Displays[0].Single().Signals.Signals;
            List<Signal> up = recorder.Displays[1].Single().Signals.Signals;
            // 0.25..0.5 of the 2 s selection: ramp samples 50 to 99 (0.5 to 0.99), all inside the
            // dragged values (about -0.6 to 2); the sine's lowest values are outside
            Assert.InRange(down[1].DataLength, 49, 51);
            Assert.InRange(down[1].RawData[0].data, 0.49, 0.51);
            // Samples outside the dragged values stay as NaN instead of being removed: every ramp
            // sample is kept, and the sine keeps only values above -0.8.
            Assert.DoesNotContain(down[1].RawData, d => double.IsNaN(d.data));
            Assert.Contains(down[0].RawData, d => double.IsNaN(d.data));
            Assert.All(down[0].RawData, d => Assert.True(double.IsNaN(d.data) || d.data > -0.8));
            Assert.Equal(down[0].RawData, up[0].RawData);
            Assert.Equal(down[1].RawData, up[1].RawData);
        }

        [Fact]
        public void ExportImageSaveAndCsvWriteTheirFiles()
        {
            GraphWindow window = Open();
            StaticSignalSource source = (StaticSignalSource)window.Plotter.GetControlPanel().SignalLegend.GetSources()[0].GetSource();
            // The PNG goes beside data.snsr and must be 1366 x 768, whatever the window's size.
            window.ExportImage();
            using (Bitmap png = new Bitmap(Path.Combine(dir, "data.png")))
                Assert.Equal(new Size(1366, 768), png.Size);

            // Save must mark the source saved and okay; the file is read back with backslashes
            // turned into '/', and its channels must match the signals' values and the 100 Hz
            // rate.
            window.Save();
            Assert.True(source.Saved && source.Okay);
            SnsrFileReader reader = new SnsrFileReader();
            reader.Open(source.GetSaveFileName().Replace('\\', '/'));
            SnsrBlock block = reader.ReadBlock();
            reader.Close();
            Assert.Equal(new[] { "Accel X", "Ramp" }, block.Channels.Select(c => c.Name));
            for (int j = 0; j < 2; j++)
                Assert.Equal(source.Signals.Signals[j].RawData.Select(d => d.data), block.Channels[j].Data);
            Assert.Equal(100, block.Channels[0].SampleRate);

            window.ExportCSV();
            string[] lines = File.ReadAllLines(Path.Combine(dir, "data.csv"));
            Assert.Equal(N + 1, lines.Length);
            Assert.Equal("Timestamp,Accel X,Ramp", lines[0]);
            Assert.Equal("2020-01-01T00:00:00.010000," + Math.Sin(2 * Math.PI * 10 / 100.0) + ",0.01", lines[2]);

            // a save and an export that fail (the first signal is empty) release their files
            source.Signals.Signals[0].Clear();
            // The failures' message boxes are answered OK while the timer lives; leaving the using
            // block stops it.
            using (AnswerMessageBoxes())
            {
                window.Save();
                window.ExportCSV();
            }
            // Opening with FileShare.None throws while any handle on the file is open, so these
            // lines pass only if the failed save and export closed their streams.
            File.Open(source.GetSaveFileName().Replace('\\', '/'), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            File.Open(Path.Combine(dir, "data.csv"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void SynchronizedVideoFollowsTheSummarySelection()
        {
            // Empty video file with a .duration file beside it holding 20; the position checks
            // below treat the video as 20 s long.
            string video = Path.Combine(dir, "video.mpg");
            File.WriteAllText(video, "");
            File.WriteAllText(video + ".duration", "20");
            GraphWindow window = Open(video);
            window.ShowVideo();
            Pump();
            // The video form joins the forms Dispose releases; the player control is found by
            // name.
            forms.Add(window.Summary.LinkedVideo);
            AxWMPLib.AxWindowsMediaPlayer player = (AxWMPLib.AxWindowsMediaPlayer)window.Summary.LinkedVideo.Controls.Find("videoPlayer", true)[0];

            window.Summary.Zoom(SummaryControl.ZoomDirection.In);    // 0.01..0.09: middle 1 s of 20
            Assert.Equal(1.0, player.Ctlcontrols.currentPosition, 3);
            float w = window.Summary.Width - 20;
            Drag(window.Summary, (int)(10 + w * 0.05), window.Summary.Height / 2, (int)(10 + w * 0.55), window.Summary.Height / 2);
            // The player must sit at the selection's midpoint times 20 s: after the drag, about
            // 0.55 of 20, near 11 s.
            Assert.Equal((window.Summary.Start + window.Summary.End) / 2 * 20, player.Ctlcontrols.currentPosition, 3);
            Assert.InRange(player.Ctlcontrols.currentPosition, 10.8, 11.2);
        }

        [Fact]
        public void TimeSpanControlAddsHoursMinutesAndSeconds()
        {
            // Span must add the three fields: 2 h + 30 min + 15 s.
            TimeSpanControl control = new TimeSpanControl();
            ((NumericUpDown)control.Controls.Find("numericHours", true)[0]).Value = 2;
            ((NumericUpDown)control.Controls.Find("numericMinutes", true)[0]).Value = 30;
            ((NumericUpDown)control.Controls.Find("numericSeconds", true)[0]).Value = 15;
            Assert.Equal(new TimeSpan(2, 30, 15), control.Span);
        }

        [Fact]
        public void LiveSamplesExtendThePlotAndFillTheFftWindowsTheFftViewUses()
        {
            // Live set of two 100 Hz signals with its own summary over all data and Collecting on,
            // drawn as FFT by a 600 x 400 Plotter outside any window.
            ActiveSignalSet set = new ActiveSignalSet("live");
            set.AddSignal(new Signal("Accel X", 100, Color.Red, true));
            set.AddSignal(new Signal("Temperature", 100, Color.Blue, true));
            set.Summary = new SummaryControl();
            set.Summary.End = 1.0f;
            set.Collecting = true;
            Plotter plotter = new Plotter(Plotter.GraphType.FFT);
            plotter.Size = new Size(600, 400);
            plotter.AddSignalSource(new StaticSignalSource(set));

            // A batch holding only one empty list appends nothing and returns false.
            Assert.False(set.AppendSignals(new List<List<timestampedDouble>> { new List<timestampedDouble>() }));
            Assert.Equal(0, set.Signals[0].DataLength);

            for (int part = 0; part < 4; part++)
            {
                List<timestampedDouble> accel = new List<timestampedDouble>(), temperature = new List<timestampedDouble>();
                // Parts of 512 samples stamped i * 100000 ticks (10 ms): Accel X is a 10 Hz sine,
                // Temperature 20 plus a 30 Hz sine.
                for (int i = part * 512; i < part * 512 + 512; i++)
                {
                    accel.Add(new timestampedDouble(i * 100000L, Math.Sin(2 * Math.PI * 10 * i / 100.0)));
                    temperature.Add(new timestampedDouble(i * 100000L, 20 + Math.Sin(2 * Math.PI * 30 * i / 100.0)));
                }
                Assert.True(set.AppendSignals(new List<List<timestampedDouble>> { accel, temperature }));
                plotter.UpdateImage();
                if (part == 1)  // 1024 samples, but the 2048-sample windows are not full yet
                    Assert.Equal(0, Find(Shot(plotter), Color.Red)[0]);
            }
            // 2048 samples of 100,000 ticks each make 204,800,000 ticks, 20.48 s; by then both FFT
            // windows must be full.
            Assert.Equal(204800000L, set.Duration);
            Assert.True(set.FFTQueues[0].IsFull && set.FFTQueues[1].IsFull);
            Bitmap fft = Shot(plotter);
            Assert.InRange(PeakHertz(fft, Color.Red, 50), 9.5, 10.5);
            // the temperature's 20 degree mean is bin 0; its tone is the highest point after it
            Assert.True(Find(fft, Color.Blue)[0] > 0);
            // two signals read as forces, averaged over the newest 100 samples: the temperature's
            // 20, above 1, puts the Y gauge's needle at -60°, below the centre (y 165)
            Assert.Equal(20, set.InstantaneousInclination[1], 3);
            Assert.True(Find(plotter.RenderThumbnail(Plotter.GraphType.Inclination, new Size(400, 300)).Image, Color.Blue)[3] > 165);

            // Back on the XY plot with a reset view, the red trace must be drawn again.
            plotter.Type = Plotter.GraphType.XYPlot;
            plotter.ResetView();
            plotter.UpdateImage();
            Assert.True(Find(Shot(plotter), Color.Red)[0] > 100);
        }
    }
}
