/*
 * A modal dialog that edits one signal's colour and low-pass filter. The constructor builds the
 * controls, stores the signal, fills the cutoff list from a table keyed on the signal's original
 * sample rate, selects the first cutoff with its rates, and only then wires the combo handlers.
 * Colour choices go into a local copy and redraw two preview swatches. Accept writes that colour
 * back and replaces the signal's filter list. Cancel only records that it was pressed, so the
 * caller must read Cancelled after the dialog closes to know which happened.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace DynamicGraph
{
    /// <summary>
    /// A modal dialog for a signal's colour and optional low-pass filter. Changes reach the signal
    /// only when Accept is pressed; Cancelled tells the caller which button closed it.
    /// </summary>
    public class SignalProperties : Form
    {
        private int FilterFIRFc = 200;
        private int FilterFIRFs = 2000;
        /// <summary>
        /// Maps each cutoff to the target rates offered for it. The constructor replaces this empty
        /// instance with MakeFiltList's result. UpdateFiltList indexes it by the selected cutoff,
        /// so every cutoff item must be a key here.
        /// </summary>
        private Dictionary<int, List<int>> DownFilters = new Dictionary<int, List<int>>();

        // Private data member signal represents the signal we're modifying
        Signal signal;

        // The current values being used
        Color color;

        /// <summary>
        /// Only the Accept and Cancel click handlers change this flag.
        /// </summary>
        private bool cancelled = false;

        private System.ComponentModel.IContainer components = null;
        private Button buttonCancel;
        private Button buttonAccept;

        /// <summary>
        /// Escape also sets this, because the form's CancelButton is buttonCancel and Escape clicks
        /// that button.
        /// </summary>
        public bool Cancelled
        {
            get { return cancelled; }
        }

        private Label labelBrushStyle;
        private Label labelPenStyle;
        private Label labelSignalName;
        private Button buttonBrushColor;
        private Button buttonPenStyle;
        private Button buttonBrushStyle;
        private GroupBox groupStyle;
        private GroupBox groupFilters;
        private CheckBox checkFiltersEnabled;
        private Label label3;
        private Label label2;
        private Label label1;
        private ComboBox cbFiltSR;
        private ComboBox cbFiltFc;


        public SignalProperties(Signal signal)
        {
            // This has to run first, because every later line touches controls that it creates.
            InitializeComponent();
            // The signal must be stored before MakeFiltList runs, since that method reads
            // signal.OriginalHertz.
            this.signal = signal;

            // This is a working copy of the colour. The signal keeps its own colour until Accept.
            color = signal.Color;
            labelSignalName.Text = signal.Name;

            // make the dictionary of down samples
            DownFilters = MakeFiltList();
            // The table is empty when the original rate is not 2000, 400 or 100 Hz. Both combos
            // then stay empty and no combo handler is attached. Accept with the box checked then
            // sees a null selection and keeps the signal's filters.
            if (DownFilters.Count == 0)
            {
                // nothing to do
            }
            else
            {
                foreach (KeyValuePair<int, List<int>> pair in DownFilters)
                {
                    // Items are boxed ints, so later code can cast SelectedItem straight to int
                    // and use it as a DownFilters key.
                    cbFiltFc.Items.Add(pair.Key);
                }
                // Selecting the first cutoff before the handler is attached keeps this selection
                // from firing SelectedIndexChanged. UpdateFiltList is called directly instead.
                cbFiltFc.SelectedIndex = 0;
                UpdateFiltList();

                // These handlers are attached only when the table has entries.
                cbFiltFc.SelectedIndexChanged += new EventHandler(cbFiltFc_SelectedIndexChanged);
                cbFiltFc.Validated += new EventHandler(cbFiltFc_Validated);
                cbFiltSR.Validated += new EventHandler(cbFiltSR_Validated);

            }

            // if the signal doesn't allow filters, don't show the filter ui
            if (signal.AllowFilters)
                UpdateFilters();
            else
            {
                // Disabled controls keep their constructed state, so the box stays unchecked.
                // Accept then takes the unchecked path and assigns an empty filter list.
                checkFiltersEnabled.Enabled = false;
                groupFilters.Enabled = false;
            }
            // The swatches are drawn last, once the colour copy is set.
            UpdateBitmaps();
        }

        // copy the signal's filter details to the ui controls
        private void UpdateFilters()
        {
            // The first cutoff and rate stay selected unless a low-pass filter exists; its cutoff
            // and rate are selected below (Mono clears the selection for values outside the lists).
            if (signal.Filtered == true)
            {
                // Setting Checked raises CheckedChanged, which enables groupFilters.
                checkFiltersEnabled.Checked = true;

                // When several low-pass filters are present, the last one's settings end up in the
                // controls.
                foreach (Filter f in signal.Filters)
                {
                    if (f is FilterLowPass)
                    {
                        // The cutoff is truncated to int so it can match a boxed int item; 50.0
                        // matches item 50. This selection raises SelectedIndexChanged, and
                        // UpdateFiltList rebuilds the rate list and selects its first rate.
                        cbFiltFc.SelectedItem = (int)f.CutoffHertz;
                        // The rate is set after the cutoff, because the rebuild triggered by the
                        // cutoff would otherwise overwrite it.
                        cbFiltSR.SelectedItem = (int)f.TargetHertz;
                    }
                }

            }
        }

        // Update the image in the UI based upon the current colors, fills, etc.
        private void UpdateBitmaps()
        {
            // First the Bitmap containing swatches of the brush fill
            Brush brush;
            // Plaid is drawn as a solid fill in the preview swatch.
            if (signal.BarStyle == HatchStyle.Plaid)
            {
                // It's easier to paint a solid brush when plaid is selected
                brush = new SolidBrush(color);
            }
            else
            {
                // A transparent background lets only the hatch lines show the chosen colour.
                brush = new HatchBrush(signal.BarStyle, color,Color.Transparent );
            }

            // The width and dash style come from the signal. Only the colour comes from this
            // dialog.
            Pen pen = new Pen(color, signal.DataPenWidth);
            pen.DashStyle = signal.LineStyle;

            Bitmap brushImage = new Bitmap(60, 20);
            Graphics brushCanvas = Graphics.FromImage(brushImage);
            brushCanvas.FillRectangle(brush, 0, 0, 60, 20);
            brushCanvas.Dispose();
            // Each call allocates a new bitmap, so the previous one is disposed before it is
            // replaced.
            if (this.labelBrushStyle.Image != null) this.labelBrushStyle.Image.Dispose();
            this.labelBrushStyle.Image = brushImage;

            // Now the Bitmap with the pen style and width
            Bitmap penImage = new Bitmap(60, 20);
            Graphics penCanvas = Graphics.FromImage(penImage);
            Brush bkBrush = new SolidBrush(Color.Transparent);
            penCanvas.FillRectangle(bkBrush, 0, 0, 60, 20);
            // The line runs along row 10, the vertical middle of the 20-pixel swatch, from column
            // 0 to column 59, the last column of the 60-pixel width.
            penCanvas.DrawLine(pen, 0, 10, 59, 10);
            penCanvas.Dispose();
            // The brush is released only here, after both canvases are finished with it.
            brush.Dispose(); pen.Dispose(); bkBrush.Dispose();
            if (this.labelPenStyle.Image != null) this.labelPenStyle.Image.Dispose();
            this.labelPenStyle.Image = penImage;

        }



        private void buttonAccept_Click(object sender, EventArgs e)
        {
            // Accept applies the colour and replaces the whole filter list. Leaving the box
            // unchecked clears all filters, including ones that are not low-pass. A checked box
            // with no cutoff and rate listed for the signal's filter keeps its filters.
            signal.Color = color;

            // The list starts empty, so an unchecked box falls through both branches and leaves it
            // empty.
            List<Filter> lpfs = new List<Filter>();

            // When the box is checked but nothing is selected, the signal's own list object is
            // reused and assigned back to it below.
            if (checkFiltersEnabled.Checked && (cbFiltFc.SelectedItem == null || cbFiltSR.SelectedItem == null))
                lpfs = signal.Filters;
            else if (checkFiltersEnabled.Checked)
            {
                //
                // We need to prepare and set up the filters
                //
                double FiltFc = Double.Parse(cbFiltFc.SelectedItem.ToString());
                // Each item's string form is an integer, so it round-trips through Parse. Item 50
                // becomes "50" and then 50.0.
                double FiltFs = Double.Parse(cbFiltSR.SelectedItem.ToString());

                // The filter takes the cutoff, the signal's original rate and the target rate, in
                // that order.
                FilterLowPass LPF = new FilterLowPass(
                    FiltFc,
                   signal.OriginalHertz ,
                   FiltFs);

                // The new list holds exactly one low-pass filter.
                lpfs.Add(LPF);
            }

            // All three paths reach this assignment, so Accept always sets Filters.
            signal.Filters = lpfs;

            // Accept has no DialogResult in the designer, so Close ends the dialog. Closing a
            // modal form this way reports Cancel from ShowDialog, which is why callers read
            // Cancelled instead of the dialog result.
            cancelled = false;
            Close();

        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // The signal is left untouched, because colour edits live only in the local field.
            cancelled = true;
            Close();
        }

        private void buttonBrushColor_Click(object sender, EventArgs e)
        {
            // A new dialog is created on each click, and its Color is not preset, so it does not
            // open on the current colour.
            ColorDialog dlg = new ColorDialog();
            // Any result other than Cancel counts as a chosen colour.
            if (dlg.ShowDialog() != DialogResult.Cancel)
            {
                color = dlg.Color;
                // Both swatches are redrawn, because they share the single colour.
                UpdateBitmaps();
            }
            // The dialog is disposed only after its Color has been read.
            dlg.Dispose();
        }

        private void buttonPenColor_Click(object sender, EventArgs e)
        {
            ColorDialog dlg = new ColorDialog();
            if (dlg.ShowDialog() != DialogResult.Cancel)
            {
                color = dlg.Color;
                UpdateBitmaps();
            }
            dlg.Dispose();
        }

        private void checkFiltersEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // This also runs when UpdateFilters sets Checked, so the group's enabled state follows
            // the box in both cases.
            groupFilters.Enabled = checkFiltersEnabled.Checked;
        }

        private void cbFiltFc_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateFiltList();
        }

        private void UpdateFiltList()
        {
            // A cutoff outside the list clears the selection; the rates are then left as they are.
            if (cbFiltFc.SelectedItem == null) return;
            cbFiltSR.Items.Clear();
            // The selected cutoff must be a key in DownFilters. The rate list is rebuilt and its
            // first entry selected, so the rates always belong to the current cutoff.
            foreach (int fs in DownFilters[(int)cbFiltFc.SelectedItem])
            {
                cbFiltSR.Items.Add(fs);
            }

            // Selecting index 0 needs at least one rate, and every list in the table has one or
            // more entries.
            cbFiltSR.SelectedIndex = 0;

            FilterFIRFs = (int)cbFiltSR.SelectedItem;
            FilterFIRFc = (int)cbFiltFc.SelectedItem;
        }

        /// <summary>
        /// Keys are cutoff frequencies in Hz, listed from highest to lowest, so index 0 is the
        /// highest cutoff. Each value lists the target sample rates offered for that cutoff at the
        /// signal's original rate. For example, at 2000 Hz the 50 Hz cutoff offers rates from 2000
        /// down to 200.
        /// </summary>
        private Dictionary<int, List<int>> MakeFiltList()
        {
            // we'll make a dictionary of available filters. Affects
            // what we put in the frequency combo box
            List<int> ListOfFilters;
            // This local shadows the field. The constructor assigns the returned dictionary to the
            // field.
            Dictionary<int, List<int>> DownFilters = new Dictionary<int, List<int>>();

            // The comparison is exact. Any other rate matches none of the branches and yields an
            // empty dictionary.
            if (signal.OriginalHertz == 2000)
            {
                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000 });
                // Add throws on a duplicate key, so each cutoff may appear only once per branch.
                // In every branch, each listed rate is at least twice its cutoff and no higher
                // than the original rate. Here the 200 Hz cutoff lowest rate is 1000.
                DownFilters.Add(200, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400 });
                DownFilters.Add(100, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400 });
                DownFilters.Add(90, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400 });
                DownFilters.Add(80, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400 });
                DownFilters.Add(70, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400, 250 });
                DownFilters.Add(60, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 2000, 1000, 500, 400, 250, 200 });
                DownFilters.Add(50, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 500, 250 });
                // Below the 50 Hz cutoff, the offered rates drop to 500 and lower.
                DownFilters.Add(40, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 500, 250, 125 });
                DownFilters.Add(30, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 500, 250, 125, 100 });
                DownFilters.Add(20, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(10, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(5, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20 });
                DownFilters.Add(2, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20, 10 });
                DownFilters.Add(1, ListOfFilters);
            }
            else if (signal.OriginalHertz == 400)
            {
                // At 400 Hz there is no 200 key. The top cutoff is 100, and it offers only 400.
                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400 });
                DownFilters.Add(100, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400 });
                DownFilters.Add(90, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400 });
                DownFilters.Add(80, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400 });
                DownFilters.Add(70, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400, 250 });
                DownFilters.Add(60, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 400, 250, 200 });
                DownFilters.Add(50, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 250 });
                DownFilters.Add(40, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 250, 125 });
                DownFilters.Add(30, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 250, 125, 100 });
                DownFilters.Add(20, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(10, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(5, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20 });
                DownFilters.Add(2, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20, 10 });
                DownFilters.Add(1, ListOfFilters);

            }
            else if (signal.OriginalHertz == 100)
            {
                // At 100 Hz only five cutoffs exist, from 20 down to 1. The 20 Hz cutoff offers
                // only 100.
                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100 });
                DownFilters.Add(20, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(10, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50 });
                DownFilters.Add(5, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20 });
                DownFilters.Add(2, ListOfFilters);

                ListOfFilters = new List<int>();
                ListOfFilters.AddRange(new int[] { 100, 50, 25, 20, 10 });
                DownFilters.Add(1, ListOfFilters);
            }
            // Each call returns a new dictionary, which is empty when no branch matched.
            return DownFilters;
        }
        /// <summary>
        /// Validated fires only when the control loses focus after validation, so FilterFIRFs and
        /// FilterFIRFc can lag behind what the combo boxes show.
        /// </summary>
        void cbFiltSR_Validated(object sender, EventArgs e)
        {
            // The cast assumes a selection exists, and it throws if SelectedItem is null.
            FilterFIRFs = (int)cbFiltSR.SelectedItem;
        }

        void cbFiltFc_Validated(object sender, EventArgs e)
        {
            FilterFIRFc = (int)cbFiltFc.SelectedItem;
        }




        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so this branch is skipped and only the
            // base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonAccept = new System.Windows.Forms.Button();
            this.labelBrushStyle = new System.Windows.Forms.Label();
            this.labelPenStyle = new System.Windows.Forms.Label();
            this.labelSignalName = new System.Windows.Forms.Label();
            this.buttonBrushColor = new System.Windows.Forms.Button();
            this.buttonPenStyle = new System.Windows.Forms.Button();
            this.buttonBrushStyle = new System.Windows.Forms.Button();
            this.groupStyle = new System.Windows.Forms.GroupBox();
            this.groupFilters = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cbFiltSR = new System.Windows.Forms.ComboBox();
            this.cbFiltFc = new System.Windows.Forms.ComboBox();
            this.checkFiltersEnabled = new System.Windows.Forms.CheckBox();
            this.groupStyle.SuspendLayout();
            this.groupFilters.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(284, 332);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(4);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(100, 28);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonAccept
            // 
            this.buttonAccept.Location = new System.Drawing.Point(176, 332);
            this.buttonAccept.Margin = new System.Windows.Forms.Padding(4);
            this.buttonAccept.Name = "buttonAccept";
            this.buttonAccept.Size = new System.Drawing.Size(100, 28);
            this.buttonAccept.TabIndex = 0;
            this.buttonAccept.Text = "Accept";
            this.buttonAccept.UseVisualStyleBackColor = true;
            this.buttonAccept.Click += new System.EventHandler(this.buttonAccept_Click);
            // 
            // labelBrushStyle
            // 
            this.labelBrushStyle.BackColor = System.Drawing.Color.Transparent;
            this.labelBrushStyle.Location = new System.Drawing.Point(29, 66);
            this.labelBrushStyle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelBrushStyle.Name = "labelBrushStyle";
            this.labelBrushStyle.Size = new System.Drawing.Size(181, 25);
            this.labelBrushStyle.TabIndex = 2;
            // 
            // labelPenStyle
            // 
            this.labelPenStyle.BackColor = System.Drawing.Color.Transparent;
            this.labelPenStyle.Location = new System.Drawing.Point(29, 106);
            this.labelPenStyle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelPenStyle.Name = "labelPenStyle";
            this.labelPenStyle.Size = new System.Drawing.Size(181, 25);
            this.labelPenStyle.TabIndex = 3;
            // 
            // labelSignalName
            // 
            this.labelSignalName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSignalName.Location = new System.Drawing.Point(25, 5);
            this.labelSignalName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelSignalName.Name = "labelSignalName";
            this.labelSignalName.Size = new System.Drawing.Size(359, 28);
            this.labelSignalName.TabIndex = 4;
            this.labelSignalName.Text = "Signal Name";
            this.labelSignalName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // buttonBrushColor
            // 
            this.buttonBrushColor.Location = new System.Drawing.Point(8, 23);
            this.buttonBrushColor.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrushColor.Name = "buttonBrushColor";
            this.buttonBrushColor.Size = new System.Drawing.Size(177, 28);
            this.buttonBrushColor.TabIndex = 2;
            this.buttonBrushColor.Text = "Change Color...";
            this.buttonBrushColor.UseVisualStyleBackColor = true;
            this.buttonBrushColor.Click += new System.EventHandler(this.buttonBrushColor_Click);
            // 
            // buttonPenStyle
            // 
            this.buttonPenStyle.Enabled = false;
            this.buttonPenStyle.Location = new System.Drawing.Point(184, 100);
            this.buttonPenStyle.Margin = new System.Windows.Forms.Padding(4);
            this.buttonPenStyle.Name = "buttonPenStyle";
            this.buttonPenStyle.Size = new System.Drawing.Size(163, 28);
            this.buttonPenStyle.TabIndex = 5;
            this.buttonPenStyle.Text = "Change Line Style...";
            this.buttonPenStyle.UseVisualStyleBackColor = true;
            this.buttonPenStyle.Visible = false;
            // 
            // buttonBrushStyle
            // 
            this.buttonBrushStyle.Enabled = false;
            this.buttonBrushStyle.Location = new System.Drawing.Point(184, 63);
            this.buttonBrushStyle.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrushStyle.Name = "buttonBrushStyle";
            this.buttonBrushStyle.Size = new System.Drawing.Size(163, 28);
            this.buttonBrushStyle.TabIndex = 3;
            this.buttonBrushStyle.Text = "Change Bar Style...";
            this.buttonBrushStyle.UseVisualStyleBackColor = true;
            this.buttonBrushStyle.Visible = false;
            // 
            // groupStyle
            // 
            this.groupStyle.Controls.Add(this.buttonBrushStyle);
            this.groupStyle.Controls.Add(this.buttonPenStyle);
            this.groupStyle.Controls.Add(this.labelBrushStyle);
            this.groupStyle.Controls.Add(this.labelPenStyle);
            this.groupStyle.Controls.Add(this.buttonBrushColor);
            this.groupStyle.Location = new System.Drawing.Point(29, 43);
            this.groupStyle.Margin = new System.Windows.Forms.Padding(4);
            this.groupStyle.Name = "groupStyle";
            this.groupStyle.Padding = new System.Windows.Forms.Padding(4);
            this.groupStyle.Size = new System.Drawing.Size(355, 136);
            this.groupStyle.TabIndex = 6;
            this.groupStyle.TabStop = false;
            this.groupStyle.Text = "Color && Style";
            // 
            // groupFilters
            // 
            this.groupFilters.Controls.Add(this.label3);
            this.groupFilters.Controls.Add(this.label2);
            this.groupFilters.Controls.Add(this.label1);
            this.groupFilters.Controls.Add(this.cbFiltSR);
            this.groupFilters.Controls.Add(this.cbFiltFc);
            this.groupFilters.Enabled = false;
            this.groupFilters.Location = new System.Drawing.Point(29, 216);
            this.groupFilters.Margin = new System.Windows.Forms.Padding(4);
            this.groupFilters.Name = "groupFilters";
            this.groupFilters.Padding = new System.Windows.Forms.Padding(4);
            this.groupFilters.Size = new System.Drawing.Size(355, 108);
            this.groupFilters.TabIndex = 7;
            this.groupFilters.TabStop = false;
            this.groupFilters.Text = "Filters";
            this.groupFilters.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(17, 79);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(93, 17);
            this.label3.TabIndex = 4;
            this.label3.Text = "Sample Rate:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 49);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(120, 17);
            this.label2.TabIndex = 3;
            this.label2.Text = "Cutoff Frequency:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 17);
            this.label1.TabIndex = 2;
            this.label1.Text = "Low Pass FIR";
            // 
            // cbFiltSR
            // 
            this.cbFiltSR.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFiltSR.FormattingEnabled = true;
            this.cbFiltSR.Location = new System.Drawing.Point(143, 72);
            this.cbFiltSR.Name = "cbFiltSR";
            this.cbFiltSR.Size = new System.Drawing.Size(202, 24);
            this.cbFiltSR.TabIndex = 1;
            // 
            // cbFiltFc
            // 
            this.cbFiltFc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFiltFc.FormattingEnabled = true;
            this.cbFiltFc.Location = new System.Drawing.Point(143, 42);
            this.cbFiltFc.Name = "cbFiltFc";
            this.cbFiltFc.Size = new System.Drawing.Size(202, 24);
            this.cbFiltFc.TabIndex = 0;
            // 
            // checkFiltersEnabled
            // 
            this.checkFiltersEnabled.AutoSize = true;
            this.checkFiltersEnabled.Location = new System.Drawing.Point(101, 187);
            this.checkFiltersEnabled.Margin = new System.Windows.Forms.Padding(4);
            this.checkFiltersEnabled.Name = "checkFiltersEnabled";
            this.checkFiltersEnabled.Size = new System.Drawing.Size(197, 21);
            this.checkFiltersEnabled.TabIndex = 8;
            this.checkFiltersEnabled.Text = "Enable filters for this signal";
            this.checkFiltersEnabled.UseVisualStyleBackColor = true;
            this.checkFiltersEnabled.Visible = false;
            this.checkFiltersEnabled.CheckedChanged += new System.EventHandler(this.checkFiltersEnabled_CheckedChanged);
            // 
            // SignalProperties
            // 
            this.AcceptButton = this.buttonAccept;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(419, 379);
            this.ControlBox = false;
            this.Controls.Add(this.checkFiltersEnabled);
            this.Controls.Add(this.groupFilters);
            this.Controls.Add(this.groupStyle);
            this.Controls.Add(this.labelSignalName);
            this.Controls.Add(this.buttonAccept);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignalProperties";
            this.Padding = new System.Windows.Forms.Padding(5);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Signal Properties";
            this.groupStyle.ResumeLayout(false);
            this.groupFilters.ResumeLayout(false);
            this.groupFilters.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
