/*
 * Edits a duration of up to 23:59:59 with three spinners for hours, minutes and seconds. Any
 * spinner change rebuilds the stored span. Setting Span or constructing the control writes the
 * spinners with the ignore flag raised, so those writes don't trigger a rebuild.
 */
using System;
using System.Windows.Forms;

namespace DynamicGraph
{
    public partial class TimeSpanControl : UserControl
    {
        private TimeSpan span = TimeSpan.FromHours(1.0);
        /// <summary>
        /// Raised while code writes the spinners, so the ValueChanged handlers skip SetSpan.
        /// </summary>
        private bool ignore = false;

        public TimeSpanControl()
        {
            InitializeComponent();
            ignore = true;
            numericHours.Value = span.Hours;
            numericMinutes.Value = span.Minutes;
            numericSeconds.Value = span.Seconds;
            ignore = false;
        }

        private void SetSpan()
        {
            // The tick count is 10,000,000 per second, and the long constant keeps the product from
            // overflowing int. For example, 23:59:59 is 86,399 s, which is 863,990,000,000 ticks.
            long ticks = (((int)numericHours.Value * 60 * 60) +
                          ((int)numericMinutes.Value * 60) +
                          (int)numericSeconds.Value) * TimeSpan.TicksPerSecond;
            span = new TimeSpan(ticks);
        }

        public TimeSpan Span
        {
            get { return span; }
            // The spinners show only the Hours, Minutes and Seconds components, so days and
            // fractions of a second aren't displayed. The span field still keeps the full value as
            // given.
            set
            {
                ignore = true;
                numericHours.Value = value.Hours;
                numericMinutes.Value = value.Minutes;
                numericSeconds.Value = value.Seconds;
                ignore = false;
                span = value;
                Invalidate();
            }
        }

        private void numericHours_ValueChanged(object sender, EventArgs e)
        {
            if (!ignore) SetSpan();
        }

        private void numericMinutes_ValueChanged(object sender, EventArgs e)
        {
            if (!ignore) SetSpan();
        }

        private void numericSeconds_ValueChanged(object sender, EventArgs e)
        {
            if (!ignore) SetSpan();
        }
    }
}
