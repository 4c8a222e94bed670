using System;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// Modal settings for the FFT plot: title, axis labels and a fixed frequency range, with the
    /// displayed signals' range shown for reference. Cancelled stays true unless OK closes it, and
    /// OK closes it only when both range entries are numbers.
    /// </summary>
    public class SignalViewFFTForm : Form
    {
        private TextBox textTitle = new TextBox();
        private TextBox textXLabel = new TextBox();
        private TextBox textYLabel = new TextBox();
        private CheckBox checkLimitFrequencyRange = new CheckBox();
        private TextBox textMinimum = new TextBox();
        private TextBox textMaximum = new TextBox();
        private Label labelSignalRange = new Label();
        private double frequencyMinimum;
        private double frequencyMaximum;
        private double displayedSignalFreqMin;
        private double displayedSignalFreqMax;
        private bool cancelled = true;
        private int rowY = 10;

        public SignalViewFFTForm()
        {
            Text = "FFT Plot Settings";
            AddRow("Title:", textTitle);
            AddRow("X label:", textXLabel);
            AddRow("Y label:", textYLabel);
            AddRow("", checkLimitFrequencyRange);
            checkLimitFrequencyRange.Text = "Limit frequency range";
            AddRow("Minimum (Hz):", textMinimum);
            AddRow("Maximum (Hz):", textMaximum);
            AddRow("Signal range:", labelSignalRange);

            Button buttonOK = new Button();
            buttonOK.Text = "OK";
            buttonOK.Location = new Point(130, rowY);
            buttonOK.Click += new EventHandler(buttonOK_Click);
            Button buttonCancel = new Button();
            buttonCancel.Text = "Cancel";
            buttonCancel.Location = new Point(215, rowY);
            buttonCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            ClientSize = new Size(340, rowY + 35);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        private void AddRow(string text, Control control)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(10, rowY + 3);
            label.AutoSize = true;
            control.Location = new Point(130, rowY);
            control.Width = 200;
            Controls.Add(label);
            Controls.Add(control);
            rowY += 28;
        }

        private void ShowSignalRange()
        {
            labelSignalRange.Text = displayedSignalFreqMin + " to " + displayedSignalFreqMax + " Hz";
        }

        public string Title { get { return textTitle.Text; } set { textTitle.Text = value; } }
        public string XLabel { get { return textXLabel.Text; } set { textXLabel.Text = value; } }
        public string YLabel { get { return textYLabel.Text; } set { textYLabel.Text = value; } }
        public bool LimitFrequencyRange { get { return checkLimitFrequencyRange.Checked; } set { checkLimitFrequencyRange.Checked = value; } }
        public double FrequencyMinimum { get { return frequencyMinimum; } set { frequencyMinimum = value; textMinimum.Text = value.ToString("R"); } }
        public double FrequencyMaximum { get { return frequencyMaximum; } set { frequencyMaximum = value; textMaximum.Text = value.ToString("R"); } }
        public double DisplayedSignalFreqMin { get { return displayedSignalFreqMin; } set { displayedSignalFreqMin = value; ShowSignalRange(); } }
        public double DisplayedSignalFreqMax { get { return displayedSignalFreqMax; } set { displayedSignalFreqMax = value; ShowSignalRange(); } }
        public bool Cancelled { get { return cancelled; } }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (!double.TryParse(textMinimum.Text, out frequencyMinimum) ||
                !double.TryParse(textMaximum.Text, out frequencyMaximum))
            {
                MessageBox.Show("The frequency minimum and maximum must be numbers.", Text);
                return;
            }
            cancelled = false;
            Close();
        }
    }
}
