using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DynamicGraph;

namespace Example
{
    /// <summary>
    /// The host's part for a DynamicGraph plot: the Plotter with the sources, the SummaryControl
    /// below it, the plotter's control panel (thumbnails and legend) beside it, and a menu to save,
    /// export and show a synchronized video. The sources' sets must already have the summary.
    /// </summary>
    public class GraphWindow : Form
    {
        private List<SignalSource> sources;
        private string video;

        public Plotter Plotter { get; private set; }
        public SummaryControl Summary { get; private set; }
        public ControlPanel Panel { get; private set; }

        public GraphWindow(List<SignalSource> sources, SummaryControl summary, string video)
        {
            this.sources = sources;
            this.video = video;
            Text = sources[0].Signals.DetailedName;
            Width = 1100;
            Height = 700;

            Plotter = new Plotter();
            Plotter.Dock = DockStyle.Fill;
            foreach (SignalSource source in sources)
                Plotter.AddSignalSource(source);
            Summary = summary;
            Summary.AddPlotter(Plotter);
            Summary.Dock = DockStyle.Bottom;
            Summary.Height = 130;
            Listener listener = new Listener();
            Plotter.AddListener(listener);
            Summary.AddListener(listener);
            Panel = Plotter.GetControlPanel();
            Panel.Dock = DockStyle.Right;
            Panel.Width = 260;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Save", null, delegate { Save(); });
            file.DropDownItems.Add("Export CSV", null, delegate { ExportCSV(); });
            file.DropDownItems.Add("Export image", null, delegate { ExportImage(); });
            menu.Items.Add(file);
            if (video != null)
                menu.Items.Add("Video", null, delegate { ShowVideo(); });

            // Docked controls are laid out last-added first.
            Controls.Add(Plotter);
            Controls.Add(Panel);
            Controls.Add(Summary);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // The mouse wheel goes to the focused control.
            Plotter.MouseEnter += delegate { Plotter.Focus(); };
            Summary.MouseEnter += delegate { Summary.Focus(); };
            // A resize drops the plotter's view; it is built again here.
            Plotter.SizeChanged += delegate { if (Plotter.IsHandleCreated) Plotter.UpdateImage(); };
            Shown += delegate { Plotter.UpdateImage(); };
        }

        private string OutputName(string extension)
        {
            return Path.Combine(sources[0].WorkingFolder, sources[0].Signals.Name + extension);
        }

        public void Save()
        {
            foreach (SignalSource source in sources)
            {
                source.Save();
                Console.WriteLine(source.Saved ? "Saved " + source.GetSaveFileName() : "Not saved");
            }
        }

        public void ExportCSV()
        {
            sources[0].ExportToCSV(OutputName(".csv"));
            Console.WriteLine("Exported " + OutputName(".csv"));
        }

        public void ExportImage()
        {
            Plotter.ExportImage(OutputName(".png"));
            Console.WriteLine("Exported " + OutputName(".png"));
        }

        public void ShowVideo()
        {
            SynchronizedVideo player = new SynchronizedVideo(video, sources[0].Signals.StartTime);
            Summary.LinkedVideo = player;
            player.Show();
        }
    }
}
