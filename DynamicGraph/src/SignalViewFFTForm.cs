/*
 * Builds the FFT settings dialog on top of PlotSettingsForm. It adds a checkbox row and a
 * read-only label row, then calls AddRangeAndButtons with the Hz labels. The two frequency bounds
 * pass straight through to the base Minimum and Maximum, and setting either displayed-signal bound
 * rewrites the label at once.
 */
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// Modal settings for the FFT plot: title, axis labels and a fixed frequency range, with the
    /// displayed signals' range shown for reference.
    /// </summary>
    public class SignalViewFFTForm : PlotSettingsForm
    {
        private CheckBox checkLimitFrequencyRange = new CheckBox();
        private Label labelSignalRange = new Label();
        private double displayedSignalFreqMin;
        private double displayedSignalFreqMax;

        public SignalViewFFTForm() : base("FFT Plot Settings", "The frequency minimum and maximum must be numbers.")
        {
            AddRow("", checkLimitFrequencyRange);
            checkLimitFrequencyRange.Text = "Limit frequency range";
            AddRow("Signal range:", labelSignalRange);
            AddRangeAndButtons("Minimum (Hz):", "Maximum (Hz):");
        }

        private void ShowSignalRange()
        {
            // Plain concatenation formats the doubles in the current culture with no fixed digits,
            // so 0 and 500 read "0 to 500 Hz".
            labelSignalRange.Text = displayedSignalFreqMin + " to " + displayedSignalFreqMax + " Hz";
        }

        public bool LimitFrequencyRange { get { return checkLimitFrequencyRange.Checked; } set { checkLimitFrequencyRange.Checked = value; } }
        public double FrequencyMinimum { get { return Minimum; } set { Minimum = value; } }
        public double FrequencyMaximum { get { return Maximum; } set { Maximum = value; } }
        /// <summary>
        /// Either setter refreshes the label with the other field's current value, so until both
        /// are set one side shows 0.
        /// </summary>
        public double DisplayedSignalFreqMin { get { return displayedSignalFreqMin; } set { displayedSignalFreqMin = value; ShowSignalRange(); } }
        public double DisplayedSignalFreqMax { get { return displayedSignalFreqMax; } set { displayedSignalFreqMax = value; ShowSignalRange(); } }
    }
}
