using System;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// Modal settings for the XY plot: title, axis labels, dynamic scaling and a fixed y-axis
    /// range. Cancelled stays true unless OK closes it, and OK closes it only when both range
    /// entries are numbers.
    /// </summary>
    public class SignalViewXYForm : Form
    {
        private TextBox textTitle = new TextBox();
        private TextBox textXLabel = new TextBox();
        private TextBox textYLabel = new TextBox();
        private CheckBox checkDynamicScaling = new CheckBox();
        private CheckBox checkLimitYAxisRange = new CheckBox();
        private TextBox textMinimum = new TextBox();
        private TextBox textMaximum = new TextBox();
        private double yAxisMinimum;
        private double yAxisMaximum;
        private bool cancelled = true;
        private int rowY = 10;

        public SignalViewXYForm()
        {
            Text = "XY Plot Settings";
            AddRow("Title:", textTitle);
            AddRow("X label:", textXLabel);
            AddRow("Y label:", textYLabel);
            AddRow("", checkDynamicScaling);
            checkDynamicScaling.Text = "Dynamic scaling";
            AddRow("", checkLimitYAxisRange);
            checkLimitYAxisRange.Text = "Limit y-axis range";
            AddRow("Y minimum:", textMinimum);
            AddRow("Y maximum:", textMaximum);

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

        public string Title { get { return textTitle.Text; } set { textTitle.Text = value; } }
        public string XLabel { get { return textXLabel.Text; } set { textXLabel.Text = value; } }
        public string YLabel { get { return textYLabel.Text; } set { textYLabel.Text = value; } }
        public bool UseDynamicScaling { get { return checkDynamicScaling.Checked; } set { checkDynamicScaling.Checked = value; } }
        public bool LimitYAxisRange { get { return checkLimitYAxisRange.Checked; } set { checkLimitYAxisRange.Checked = value; } }
        public double YAxisMinimum { get { return yAxisMinimum; } set { yAxisMinimum = value; textMinimum.Text = value.ToString("R"); } }
        public double YAxisMaximum { get { return yAxisMaximum; } set { yAxisMaximum = value; textMaximum.Text = value.ToString("R"); } }
        public bool Cancelled { get { return cancelled; } }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (!double.TryParse(textMinimum.Text, out yAxisMinimum) ||
                !double.TryParse(textMaximum.Text, out yAxisMaximum))
            {
                MessageBox.Show("The y-axis minimum and maximum must be numbers.", Text);
                return;
            }
            cancelled = false;
            Close();
        }
    }
}
