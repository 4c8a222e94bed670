/*
 * Draws a pair of dial gauges showing the current X and Y tilt of every signal set, with one
 * needle per set on each dial. Render reads each set's InstantaneousInclination pair, turns force
 * readings into degrees by arcsine, converts all readings to radians and passes the X and Y needle
 * lists to DrawAngleGuage. The dial scale, ±60° for force sets or ±15° otherwise, is taken from
 * the first set only. The view has no axes, so its graph rectangle is empty and mouse positions
 * give no readout.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System;

namespace DynamicGraph
{
    /// <summary>
    /// A very minimal signal view to display the current inclination/force
    /// </summary>
    class SignalViewInclination : SignalView
    {
        // some fonts that are too low resolution for overall use
        private static Font fontInclLarge = new Font(Fonts.fontFamily, 24, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// These statics are shared by every instance; the two fonts are used only at full size,
        /// for the title, the value and the axis name.
        /// </summary>
        private static Font fontInclBold = new Font(Fonts.fontFamily, 18, FontStyle.Bold, GraphicsUnit.Pixel);
        private static SolidBrush guageEdgeBrush = new SolidBrush(Color.DimGray);
        private static SolidBrush guageBackBrush = new SolidBrush(Color.FromArgb(21, 5, 37));
        private static Pen needlePen = new Pen(Color.OrangeRed, 3);
        private static SolidBrush needleBrush = new SolidBrush(Color.OrangeRed);

        public SignalViewInclination(SizeF size)
            : base(size)
        {
            // nothing to do since there are no axes
            this.xLabel = "";
            this.yLabel = "";
            // The caps are set on a static pen, so each construction rewrites the same object
            // shared by all instances.
            needlePen.EndCap = LineCap.ArrowAnchor;
            needlePen.StartCap = LineCap.ArrowAnchor;
        }

        /// <summary>
        /// Null method to match base class requirements
        /// </summary>
        /// <returns></returns>
        public override Rectangle GetGraphRectangle()
        {
            // An empty rectangle, because the view draws gauges rather than a plotted area.
            return new Rectangle();
        }

        /// <summary>
        /// Tick angles are in radians, and the first entry is also the dial's half-sweep and the
        /// needle clamp limit. Labels run opposite in sign to the values because ticks are placed
        /// with +sin (downward on screen) while needles use -sin, so a needle at -π/3 lands on the
        /// tick labelled -60°.
        /// </summary>
        public double[] TickValues60 = new double[] { Math.PI / 3.0, Math.PI / 6.0, 0, -Math.PI / 6.0, -Math.PI / 3.0 };
        public string[] TickStrings60 = new string[] {"-60°", "-30°", "0°", "30°", "60°"};
        public double[] TickValues15 = new double[] { Math.PI / 12.0, 0.0, -Math.PI / 12.0 };
        public string[] TickStrings15 = new string[] { "-15°", "0°", "15°" };

        /// <summary>
        /// One needle per signal set: its angle in radians and the pen taken from that set's
        /// InclinationPens.
        /// </summary>
        private class NeedleData
        {
            public double angle;
            public Pen pen;
        }
        /// <summary>
        /// Draws one axis dial: arc, ticks and labels, the first needle's value and the axis name,
        /// then every needle from the center. needles must hold at least one entry, because
        /// needles[0] is read unconditionally.
        /// </summary>
        private void DrawAngleGuage(Graphics g, string axisName, PointF center, double radius, List<NeedleData> needles, bool thumbnail, bool isForce)
        {
            double guageRadius = radius - 5.0;
            double needleLength = radius - 20.0;
            double[] anglesToDraw;
            string[] tickStrings;
            if (isForce)
            {
                anglesToDraw = this.TickValues60;
                tickStrings = this.TickStrings60;
            }
            else
            {
                anglesToDraw = TickValues15;
                tickStrings = TickStrings15;
            }
            // Thumbnails shrink the dial to radius - 27: a radius of 100 gives a 73-pixel arc and
            // a 70-pixel needle.
            if (thumbnail)
            {
                needleLength -= 10.0;
                radius = needleLength + 3.0;
            }
            // Set up rectangle of ellipse.
            RectangleF ellipseRect = new RectangleF((float)(center.X - radius),
                                                    (float)(center.Y - radius),
                                                    (float)(2.0 * radius),
                                                    (float)(2.0 * radius));
            // GDI+ measures arc angles clockwise from the positive x axis, so these sweeps from 0°
            // to +60° and to -60° (or ±15°) join into one arc opening to the right of the center.
            g.DrawArc(TextPen, ellipseRect, 0, (float)(anglesToDraw[0] * 180.0 / Math.PI));
            g.DrawArc(TextPen, ellipseRect, 0, (float)(-anglesToDraw[0] * 180.0 / Math.PI));
            // Ticks straddle the arc from 2 pixels inside it to 3 outside, and labels start 5
            // pixels out.
            double tickInnerRadius = radius - 2.0;
            double tickOuterRadius = radius + 3.0;
            double tickTextRadius = radius + 5.0;
            int i = 0;
            foreach (double t in anglesToDraw)
            {
                PointF textStart = new PointF((float)(center.X + Math.Cos(t) * tickInnerRadius), (float)(center.Y + Math.Sin(t) * tickInnerRadius));
                PointF tickEnd = new PointF((float)(center.X + Math.Cos(t) * tickOuterRadius), (float)(center.Y + Math.Sin(t) * tickOuterRadius));
                g.DrawLine(TextPen, textStart, tickEnd);
                SizeF textSize = g.MeasureString(tickStrings[i], Fonts.Small);
                // Subtracting half the measured height centers the label vertically on the tick
                // direction.
                textStart = new PointF((float)(center.X + Math.Cos(t) * tickTextRadius),
                                       (float)(center.Y + Math.Sin(t) * tickTextRadius) - textSize.Height / 2.0f);
                g.DrawString(tickStrings[i], Fonts.Small, TextBrush, textStart);
                i++;
            }

            if (thumbnail)
            {
                // write the angle of the first needle
                double angleDegrees = needles[0].angle * 180.0 / Math.PI;
                // Force dials show one decimal and others three; the degree sign is appended after
                // measuring, so centering ignores its width.
                string s = angleDegrees.ToString(isForce ? "0.0" : "0.000");
                SizeF textSize = g.MeasureString(s, Fonts.Tiny);
                s += "°";
                // The value sits 0.3 radius below the center and the axis name 0.3 radius above
                // it.
                g.DrawString(s, Fonts.Tiny, TextBrush, center.X - textSize.Width / 2.0f, center.Y - textSize.Height / 2.0f + 0.3f * (float)radius);
                textSize = g.MeasureString(axisName, Fonts.Tiny);
                g.DrawString(axisName, Fonts.Tiny, TextBrush, center.X - textSize.Width / 2.0f, center.Y - textSize.Height / 2.0f - 0.3f * (float)radius);
            }
            else
            {
                // write the angle of the first needle
                double angleDegrees = needles[0].angle * 180.0 / Math.PI;
                string s = angleDegrees.ToString(isForce ? "0.0" : "0.000");
                SizeF textSize = g.MeasureString(s, fontInclLarge);
                s += "°";
                g.DrawString(s, fontInclLarge, TextBrush, center.X - textSize.Width / 2.0f, center.Y - textSize.Height / 2.0f + 0.3f * (float)radius);
                textSize = g.MeasureString(axisName, fontInclBold);
                g.DrawString(axisName, fontInclBold, TextBrush, center.X - textSize.Width / 2.0f, center.Y - textSize.Height / 2.0f - 0.3f * (float)radius);
            }
            // draw needles
            foreach (NeedleData n in needles)
            {
                double t = n.angle;
                // Out-of-scale needles are clamped to the end of the scale: a 75° reading on the
                // ±60° dial is drawn at 60°.
                if (t > anglesToDraw[0])
                    t = anglesToDraw[0];
                else if (t < -anglesToDraw[0])
                    t = -anglesToDraw[0];
                double cosn = Math.Cos(t);
                double sinn = Math.Sin(t);
                // Screen y grows downward, so subtracting the sine puts positive angles above the
                // center.
                PointF needleEnd = new PointF((float)(center.X + cosn * needleLength), (float)(center.Y - sinn * needleLength));
                g.DrawLine(n.pen, center, needleEnd);
                ellipseRect = new RectangleF((float)(center.X - 5.0),
                                                    (float)(center.Y - 5.0),
                                                    10.0F,
                                                    10.0F);
                // A 10-pixel hub covers the needle bases; with several needles it is repainted
                // once per needle.
                g.FillEllipse(needleBrush, ellipseRect);
            }
        }
        /// <summary>
        /// Draw two angle guages
        /// </summary>
        /// <param name="sets"></param>
        public override void Render(List<SignalSet> sets, bool thumbnail)
        {
            using Graphics g = Graphics.FromImage(image);
            if (Antialiasing)
                g.SmoothingMode = SmoothingMode.AntiAlias;
            // The background is cleared before the empty-data check, so an idle view still shows a
            // blank image.
            g.FillRectangle(FillBrush, 0.0f, 0.0f, size.Width, size.Height);
            // Only the first set is checked; a duration below one tick means it has no data yet.
            if (sets.Count == 0 || sets[0].Duration < 1)
                return;         // no sets, or data is not collecting yet

            // first draw two angle/force gauges
            List<NeedleData> xNeedles = new List<NeedleData>();
            List<NeedleData> yNeedles = new List<NeedleData>();
            foreach (SignalSet set in sets)
            {
                // Averages two signals over the summary selection, and returns zeros if that
                // fails.
                double[] incl = set.InstantaneousInclination;
                double theta0 = incl[0];
                double theta1 = incl[1];
                double angle0 = 0.0, angle1 = 0.0;
                // For force sets, each reading is treated as the sine of the tilt, converted to
                // degrees and negated: 0.5 gives -30°. Asin returns NaN outside [-1, 1]; readings
                // above 1 are pinned to -90° and below -1 to 90°. Other sets already supply degrees.
                if (set.InclinationIsForce)
                {
                    // compute inclination angle in degrees
                    angle0 = -1.0 * Math.Asin(theta0) * 180.0 / Math.PI;
                    angle1 = -1.0 * Math.Asin(theta1) * 180.0 / Math.PI;
                    if (double.IsNaN(angle0))
                        angle0 = -Math.Sign(theta0) * 90.0;
                    if (double.IsNaN(angle1))
                        angle1 = -Math.Sign(theta1) * 90.0;
                }
                else
                {
                    angle0 = theta0;
                    angle1 = theta1;
                }
                NeedleData n0 = new NeedleData();
                // Degrees become radians for drawing: -30° gives about -0.524.
                n0.angle = angle0 / (180.0 / Math.PI);
                n0.pen = set.InclinationPens[0];
                xNeedles.Add(n0);
                NeedleData n1 = new NeedleData();
                n1.angle = angle1 / (180.0 / Math.PI);
                n1.pen = set.InclinationPens[1];
                yNeedles.Add(n1);
            }
            // The title appears only at full size, centered horizontally and ending at 10% of the
            // view height.
            string label = "Inclination";
            if (!thumbnail)
            {
                SizeF textSize = g.MeasureString(label, fontInclLarge);
                g.DrawString(label, fontInclLarge, TextBrush,
                    (size.Width - textSize.Width) / 2.0f,
                    size.Height * 0.1f - textSize.Height);
            }
            // Each dial's radius is a quarter of the width: at 400 pixels wide the centers sit at
            // x = 50 and 250, both at 55% of the height, and each arc extends to the right of its
            // center.
            float radius = size.Width / 4.0f;
            float cy = size.Height / 2.0f;
            // The scale and number format for every needle come from the first set alone.
            DrawAngleGuage(g, "X axis", new PointF(radius * 0.5f, cy * 1.1f), radius, xNeedles,thumbnail,sets[0].InclinationIsForce);
            DrawAngleGuage(g, "Y axis", new PointF(radius * 2.5f, cy * 1.1f), radius, yNeedles, thumbnail, sets[0].InclinationIsForce);
        }
        /// <summary>
        /// Update the displayed value under the cursor based on mouse position
        /// </summary>
        /// <param name="mouse_x">Mouse position in view coordinates</param>
        /// <param name="mouse_y">Mouse position in view coordinates</param>
        /// <returns>Text to display at this position</returns>
        public override string SetMousePosition(float mouse_x, float mouse_y)
        {
            // There is no cursor readout, since the gauges have no data axes.
            return "";
        }
    }
}
