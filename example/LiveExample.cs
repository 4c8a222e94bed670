using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dormelia.CX;
using DynamicGraph;

namespace Example
{
    /// <summary>Shows the CX device at an address live in a DynamicGraph window.</summary>
    public static class LiveExample
    {
        public static void Run(string address)
        {
            LiveSource source = new LiveSource(address);
            if (!source.Connect())
            {
                Console.WriteLine("Found no device with " + source.Search);
                return;
            }
            Application.Run(Open(source));
        }

        /// <summary>
        /// The graph window on a connected source: a timer appends what arrived and updates the
        /// plot; closing the window disables streaming and disconnects.
        /// </summary>
        public static GraphWindow Open(LiveSource source)
        {
            // A disabled overview shows "Monitoring Live Data" and keeps the newest 5 s selected.
            source.Signals.Summary.Enabled = false;
            GraphWindow window = new GraphWindow(new List<SignalSource> { source }, source.Signals.Summary, null);
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate { source.Read(); window.Plotter.ThreadedUpdate(); };
            window.Shown += delegate { timer.Start(); };
            window.FormClosed += delegate { timer.Dispose(); source.Disconnect(); };
            return window;
        }
    }

    /// <summary>
    /// The CX device found over Ethernet at an address, as a collecting SignalSource whose set is
    /// an ActiveSignalSet: Accel X/Y/Z (2000 Hz), Temperature (1 Hz), Tilt X/Y (10 Hz). Saving,
    /// exporting and the legend are the static source's.
    /// </summary>
    public class LiveSource : StaticSignalSource, SignalSource
    {
        public readonly string Search;
        readonly CXCom com = new CXCom();
        readonly ActiveSignalSet set;

        public LiveSource(string address) : base(new ActiveSignalSet("CX " + address))
        {
            Search = "INTERFACE=ETHERNET:ETHERNET.IPADDRESS=" + address;
            set = (ActiveSignalSet)Signals;
            Name = DetailedName = "CX device " + address;
            // The inclination view reads signals 4 and 5 of a set of six, so the tilts come last.
            set.AddSignal(new Signal("Accel X", 2000, Color.Red, true));
            set.AddSignal(new Signal("Accel Y", 2000, Color.Green, true));
            set.AddSignal(new Signal("Accel Z", 2000, Color.Blue, true));
            set.AddSignal(new Signal("Temperature", 1, Color.DarkOrange, true));
            set.AddSignal(new Signal("Tilt X", 10, Color.Purple, true));
            set.AddSignal(new Signal("Tilt Y", 10, Color.Teal, true));
            set.Summary = new SummaryControl();
            set.Monitoring = true;
            set.Collecting = true;
            WorkingFolder = Directory.GetCurrentDirectory();
        }

        public new bool HasInclination { get { return true; } }
        public new bool Collecting { get { return set.Collecting; } }
        public new bool IsCollecting { get { return set.Collecting; } }
        public new bool Connected { get { return com.IsConnected(); } }

        /// <summary>Connects to the first device the search finds and enables streaming.</summary>
        public new bool Connect()
        {
            List<CXDevice> devices = com.ListDevices(Search);
            if (devices.Count == 0) return false;
            com.Connect(devices[0]);
            return com.StreamEnable();
        }

        public new bool Disconnect()
        {
            com.StreamDisable();
            com.Disconnect();
            return true;
        }

        /// <summary>
        /// Appends the calibrated samples that arrived since the last call: accel from each,
        /// temperature and tilt from those that carry them.
        /// </summary>
        public bool Read()
        {
            List<List<timestampedDouble>> added = new List<List<timestampedDouble>>();
            for (int i = 0; i < set.Signals.Count; i++)
                added.Add(new List<timestampedDouble>());
            foreach (CXCom.Sample s in com.GetSamples())
            {
                long t = s.TimeStamp.Ticks;
                added[0].Add(new timestampedDouble(t, s.Acceleration_X));
                added[1].Add(new timestampedDouble(t, s.Acceleration_Y));
                added[2].Add(new timestampedDouble(t, s.Acceleration_Z));
                if (s.TemperatureValid)
                    added[3].Add(new timestampedDouble(t, s.Temperature));
                if (s.TiltValid)
                {
                    added[4].Add(new timestampedDouble(t, s.Tilt_X));
                    added[5].Add(new timestampedDouble(t, s.Tilt_Y));
                }
            }
            return set.AppendSignals(added);
        }
    }
}
