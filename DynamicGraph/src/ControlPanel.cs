using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// The panel beside a Plotter: a thumbnail of each graph type, which switches the plot to that
    /// type when clicked, above the plot's legend.
    /// </summary>
    public class ControlPanel : FlowLayoutPanel
    {
        private Plotter plotter;
        private Legend legend = new Legend();
        private List<Thumbnail> thumbnails = new List<Thumbnail>();
        private string shownState = null;   // what the thumbnails were last asked to show

        public Legend SignalLegend { get { return legend; } }

        public ControlPanel(Plotter plotter, bool showThumbnails)
        {
            this.plotter = plotter;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            if (showThumbnails)
            {
                foreach (Plotter.GraphType type in Enum.GetValues(typeof(Plotter.GraphType)))
                {
                    Thumbnail thumbnail = new Thumbnail(plotter, type);
                    thumbnail.Click += new EventHandler(Thumbnail_Click);
                    thumbnails.Add(thumbnail);
                    Controls.Add(thumbnail);
                }
            }
            legend.SetPlotter(plotter);
            Controls.Add(legend);
        }

        /// <summary>
        /// Runs in every Plotter paint with the view locked, so it renders nothing itself: it shows
        /// the Histogram and Inclination thumbnails only while the plotter offers them, and when the
        /// selection, the data or a signal's look has changed it has the thumbnails redraw in their
        /// own paint.
        /// </summary>
        public void UpdateThumbnails()
        {
            string state = "";
            foreach (LegendSignalSource lss in legend.GetSources())
            {
                SignalSet set = lss.GetSource().Signals;
                state += set.Summary.Start + " " + set.Summary.End + " " + set.Duration;
                foreach (Signal s in set.Signals)
                    state += " " + s.Enabled + s.Color.ToArgb() + s.DetailedName;
            }
            foreach (Thumbnail thumbnail in thumbnails)
            {
                thumbnail.Visible =
                    (thumbnail.Type != Plotter.GraphType.Histogram || plotter.ShowHistogram) &&
                    (thumbnail.Type != Plotter.GraphType.Inclination || plotter.ShowInclination);
                if (state != shownState)
                    thumbnail.Redraw();
            }
            shownState = state;
        }

        private void Thumbnail_Click(object sender, EventArgs e)
        {
            plotter.Type = ((Thumbnail)sender).Type;
            plotter.ResetView();
            plotter.UpdateImage();
        }

        /// <summary>
        /// One graph type drawn small by the plotter; the image is kept until Redraw.
        /// </summary>
        private class Thumbnail : Control
        {
            private Plotter plotter;
            private Plotter.GraphType type;
            private Bitmap image = null;

            public Thumbnail(Plotter plotter, Plotter.GraphType type)
            {
                this.plotter = plotter;
                this.type = type;
                Size = new Size(160, 100);
                DoubleBuffered = true;
            }

            public Plotter.GraphType Type { get { return type; } }

            public void Redraw()
            {
                image = null;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs pe)
            {
                if (image == null)
                    image = plotter.RenderThumbnail(type, Size).Image;
                pe.Graphics.DrawImage(image, 0, 0);
                base.OnPaint(pe);
            }
        }
    }
}
