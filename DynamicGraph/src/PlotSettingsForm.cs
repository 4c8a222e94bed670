/*
 * Base for settings dialogs that stack labelled rows downward: each AddRow call places a label at
 * the left and its control at x 130, then moves the shared rowY cursor 28 pixels down. The
 * constructor lays out the three text rows. A derived dialog adds any rows of its own and then
 * calls AddRangeAndButtons last, because the buttons and the client height are placed from rowY as
 * it stands at that moment. Minimum and Maximum fill the range boxes before the dialog is shown,
 * and the OK handler parses the boxes back into the same fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// What the XY and FFT settings dialogs share: title and axis label boxes, a minimum and a
    /// maximum box, and OK and Cancel. Cancelled stays true unless OK closes it, and OK closes it
    /// only when both range entries are numbers.
    /// </summary>
    public class PlotSettingsForm : Form
    {
        private TextBox textTitle = new TextBox();
        private TextBox textXLabel = new TextBox();
        private TextBox textYLabel = new TextBox();
        private TextBox textMinimum = new TextBox();
        private TextBox textMaximum = new TextBox();
        private double minimum;
        private double maximum;
        private bool cancelled = true;
        private string rangeMessage;
        /// <summary>
        /// Top of the next free row. After the three constructor rows it is 94 when
        /// AddRangeAndButtons starts, so the buttons sit at 150 and the client area is 185 high.
        /// </summary>
        private int rowY = 10;

        protected PlotSettingsForm(string text, string rangeMessage)
        {
            Text = text;
            this.rangeMessage = rangeMessage;
            AddRow("Title:", textTitle);
            AddRow("X label:", textXLabel);
            AddRow("Y label:", textYLabel);
        }

        /// <summary>
        /// Adds the minimum and maximum rows, then OK and Cancel; called last by the dialogs.
        /// </summary>
        protected void AddRangeAndButtons(string minimumText, string maximumText)
        {
            AddRow(minimumText, textMinimum);
            AddRow(maximumText, textMaximum);

            // OK has no DialogResult, so clicking it does not close the form by itself;
            // buttonOK_Click closes it only after both numbers parse.
            Button buttonOK = new Button();
            buttonOK.Text = "OK";
            buttonOK.Location = new Point(130, rowY);
            buttonOK.Click += new EventHandler(buttonOK_Click);
            Button buttonCancel = new Button();
            buttonCancel.Text = "Cancel";
            buttonCancel.Location = new Point(215, rowY);
            // When the form is shown with ShowDialog, this DialogResult closes it without touching
            // cancelled, as does closing the window any other way.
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

        protected void AddRow(string text, Control control)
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
        /// <summary>
        /// The round-trip "R" format writes the value so that parsing the box back on OK gives the
        /// same double.
        /// </summary>
        protected double Minimum { get { return minimum; } set { minimum = value; textMinimum.Text = value.ToString("R"); } }
        protected double Maximum { get { return maximum; } set { maximum = value; textMaximum.Text = value.ToString("R"); } }
        public bool Cancelled { get { return cancelled; } }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (!double.TryParse(textMinimum.Text, out minimum) ||
                !double.TryParse(textMaximum.Text, out maximum))
            {
                MessageBox.Show(rangeMessage, Text);
                return;
            }
            cancelled = false;
            Close();
        }
    }
}
