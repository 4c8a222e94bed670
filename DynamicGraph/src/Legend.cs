/*
 * A WinForms control that draws a legend of plot signals grouped as source, category and signal
 * rows. Each paint calls Render, which calls GetImage to measure every signal label, resize the
 * control to fit, draw the rows into a bitmap and rebuild sigList so each row index maps to a
 * signal. Mouse clicks read that list: left click toggles a signal's Enabled flag and right click
 * opens its dialog, after which the plotter, if one was set, is told to update and reset its
 * buffer and the legend repaints. Sources come from SetSources; the plotter is optional.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;

using DynamicGraph;

namespace DynamicGraph
{
    public class Legend : Control
    {
        #region constructor/destructor

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Wires the click handler; the double-click and resize handlers are wired too but have
        /// empty bodies.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Legend
            // 
            this.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(Legend_MouseDoubleClick);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Legend_MouseClick);
            this.Resize += new System.EventHandler(this.Legend_Resize);
            this.ResumeLayout(false);

        }

        #endregion

        #region public methods

        /// <summary>
        /// Each source holds categories and each category holds signals; this tree sets the row
        /// order for both drawing and sigList.
        /// </summary>
        private List<LegendSignalSource> sources = new List<LegendSignalSource>();
        private Plotter plotter = null;

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to it appear on the next
        /// paint.
        /// </summary>
        public void SetSources(List<LegendSignalSource> sources)
        {
            this.sources = sources;
        }

        public List<LegendSignalSource> GetSources()
        {
            return sources;
        }

        public void SetPlotter(Plotter plotter)
        {
            this.plotter = plotter;
        }

        #endregion

        #region public accessors

        /// <summary>
        /// Horizontal pixel offset per nesting level: category rows sit one indent in, signal rows
        /// two.
        /// </summary>
        private int indent = 10;

        public int Indent
        {
            get { return indent; }
            set { indent = value; }
        }
        #endregion

        #region drawing methods

        /// <summary>
        /// Row-to-signal map filled by GetImage and read by the click handler; index n is the nth
        /// drawn row, counted from the top.
        /// </summary>
        List<Signal> sigList = new List<Signal>();
        /// <summary>
        /// Shared placeholder stored for every source and category header row, so header rows still
        /// take an index in sigList.
        /// </summary>
        Signal nullSignal = new Signal(null, 0, Color.Black, false);

        public Legend()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the whole legend on every paint, which also resizes the control and refills
        /// sigList.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            Render(pe.Graphics);
            base.OnPaint(pe);
        }

        /// <summary>
        /// Two passes over the same tree: the first sums row heights and finds the widest signal
        /// label, the second draws into a new bitmap of that size. Example: margins 3 and 3, line
        /// height 15, one source with one category of two signals gives 6 + 4 × 15 = 66 pixels
        /// high. The caller owns the returned bitmap.
        /// </summary>
        public Bitmap GetImage(Graphics g)
        {
            // fonts
            Font normal = new Font(this.Font, FontStyle.Bold);
            // Enabled signals are drawn bold and disabled ones italic, and each is measured in its
            // own style so widths match.
            Font italic = new Font(this.Font, FontStyle.Italic);
            SolidBrush labelBrush = new SolidBrush(this.ForeColor);

            // determine size
            int mWidth = 0;
            int mHeight = this.Margin.Top + this.Margin.Bottom;
            int lineHeight = this.Font.Height;
            foreach (LegendSignalSource lss in sources)
            {
                // add source name
                mHeight += lineHeight;
                SizeF labelSize = g.MeasureString(lss.GetSource().DetailedName, this.Font);
                int labelWidth = (int)(labelSize.Width + .5);
                if (labelWidth > mWidth) mWidth = labelWidth;

                // iterate over categories and signals to get total height
                foreach (LegendSignalCategory lsc in lss.Categories)
                {
                    mHeight += lineHeight;

                    foreach (Signal s in lsc.Signals)
                    {
                        mHeight += lineHeight;

                        labelSize = g.MeasureString(s.DetailedName, s.Enabled ? normal : italic);
                        // Signal labels sit two indents and the swatch and line sample in, so
                        // those are added to the measured text width.
                        labelWidth = (int)(labelSize.Width + 2 * Indent + 2 * lineHeight + 4 + .5);
                        if (labelWidth > mWidth) mWidth = labelWidth;
                    }
                }
            }

            // Source names are measured but category names are not, so this padding is all the
            // extra room category names get.
            mWidth += 100; // handle long categories and sources

            mWidth += Margin.Left + Margin.Right;

            // Setting Width and Height here resizes the control itself to the full legend.
            this.Width = mWidth;
            this.Height = mHeight;
            Bitmap image = new Bitmap(mWidth, mHeight);
            Graphics graph = Graphics.FromImage(image);

            // signal precedence list
            sigList = new List<Signal>();

            // draw everything
            SolidBrush bgBrush = new SolidBrush(this.BackColor);
            graph.FillRectangle(bgBrush, 0, 0, (float)mWidth, (float)mHeight);
            int lX = Margin.Left;
            int lY = Margin.Top;
            foreach (LegendSignalSource lss in sources)
            {
                // draw source
                lX = Margin.Left;
                graph.DrawString(lss.GetSource().DetailedName, this.Font, labelBrush, lX, lY);
                lY += lineHeight;

                lX = Margin.Left + Indent;

                sigList.Add(nullSignal);

                // draw each category
                foreach (LegendSignalCategory lsc in lss.Categories)
                {
                    graph.DrawString(lsc.Name, this.Font, labelBrush, lX, lY);
                    lY += lineHeight;
                    lX = Margin.Left + Indent + Indent;

                    sigList.Add(nullSignal);

                    foreach (Signal s in lsc.Signals)
                    {
                        // The colour swatch is a square two pixels smaller than a row, drawn one
                        // pixel in; the line sample runs from lineHeight + 2 to 2 × lineHeight
                        // across at mid-row, and text starts 4 pixels after it.
                        Bitmap sigImage = new Bitmap(lineHeight - 2, lineHeight - 2);
                        Graphics sigGraph = Graphics.FromImage(sigImage);
                        sigGraph.FillRectangle(s.LineBrush, 0, 0, lineHeight - 2, lineHeight - 2);
                        graph.DrawImage(sigImage, lX + 1, lY + 1);
                        sigGraph.Dispose();
                        sigImage.Dispose();
                        graph.DrawLine(s.GraphPen, lX + lineHeight + 2, lY + lineHeight / 2, lX + (2 * lineHeight), lY + lineHeight / 2);
                        if (s.Enabled)
                            graph.DrawString(s.DetailedName, normal, s.TextBrush, lX + 2 * lineHeight + 4, lY);
                        else
                            graph.DrawString(s.DetailedName, italic, s.TextBrush, lX + 2 * lineHeight + 4, lY);
                        lY += lineHeight;
                         
                        // Added after drawing so its index matches the row just drawn.
                        sigList.Add(s);
                    }

                    // Back to category indent for the next category of this source.
                    lX = Margin.Left + Indent;
                }
            }
            graph.Dispose();
            bgBrush.Dispose();
            labelBrush.Dispose();
            italic.Dispose();
            normal.Dispose();
            return image;
        }

        public void Render(Graphics g)
        {
            // The bitmap is disposed as soon as it has been copied onto the control.
            using (Bitmap image = GetImage(g))
                g.DrawImage(image, 0, 0);
        }

        private void Legend_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Maps a click to a row by integer division. Example: Margin.Top 3, Font.Height 15 and
            // y 40 give (40 - 3) / 15 = 2, the first signal under the first category of the first
            // source.
            if (e.Y > this.Margin.Top)
            {
                int listPos = (e.Y - this.Margin.Top) / this.Font.Height;
                // Clicks below the last drawn row fall outside sigList and are ignored.
                if (listPos < this.sigList.Count)
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        sigList[listPos].Enabled = !sigList[listPos].Enabled;
                        // Without a plotter only the legend repaints.
                        if (plotter != null)
                        {
                            this.plotter.ThreadedUpdate();
                            this.plotter.ThreadedBufferReset();
                        }
                        Invalidate();
                    }
                    else if (e.Button == MouseButtons.Right)
                    {
                        // Rows whose signal has a null Name open no dialog.
                        if (sigList[listPos].Name != null)
                        {
                            // The plotter is notified and the legend repainted only when
                            // ShowDialog returns true.
                            if (sigList[listPos].ShowDialog())
                            {
                                if (plotter != null)
                                {
                                    this.plotter.ThreadedUpdate();
                                    this.plotter.ThreadedBufferReset();
                                }
                                Invalidate();
                            }
                        }
                    }
                }
            }
        }
        #endregion


        private void Legend_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        private void Legend_Resize(object sender, System.EventArgs e)
        {
        }
    }
}
