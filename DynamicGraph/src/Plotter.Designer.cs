namespace DynamicGraph
{
    partial class Plotter
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Plotter
            // 
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.MouseLeave += new System.EventHandler(this.Plotter_MouseLeave);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Plotter_MouseMove);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Plotter_MouseClick);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Plotter_MouseDown);
            this.Resize += new System.EventHandler(this.Plotter_Resize);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Plotter_MouseUp);
            this.ResumeLayout(false);
        }
    }
}
