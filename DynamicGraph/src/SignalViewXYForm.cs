/*
 * Builds the XY settings dialog on PlotSettingsForm: two checkbox rows go in before the y-range
 * fields. Every property reads or writes its control, or the base Minimum and Maximum, with no
 * state of its own.
 */
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// Modal settings for the XY plot: title, axis labels, dynamic scaling and a fixed y-axis
    /// range.
    /// </summary>
    public class SignalViewXYForm : PlotSettingsForm
    {
        private CheckBox checkDynamicScaling = new CheckBox();
        private CheckBox checkLimitYAxisRange = new CheckBox();

        public SignalViewXYForm() : base("XY Plot Settings", "The y-axis minimum and maximum must be numbers.")
        {
            AddRow("", checkDynamicScaling);
            checkDynamicScaling.Text = "Dynamic scaling";
            AddRow("", checkLimitYAxisRange);
            checkLimitYAxisRange.Text = "Limit y-axis range";
            AddRangeAndButtons("Y minimum:", "Y maximum:");
        }

        public bool UseDynamicScaling { get { return checkDynamicScaling.Checked; } set { checkDynamicScaling.Checked = value; } }
        public bool LimitYAxisRange { get { return checkLimitYAxisRange.Checked; } set { checkLimitYAxisRange.Checked = value; } }
        /// <summary>
        /// The y-axis bounds are the base form's Minimum and Maximum under other names.
        /// </summary>
        public double YAxisMinimum { get { return Minimum; } set { Minimum = value; } }
        public double YAxisMaximum { get { return Maximum; } set { Maximum = value; } }
    }
}
