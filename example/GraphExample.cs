/*
 * Turns an SNSR file into a static source for a graph window. Open reads every block, merges
 * channels with the same name into one Signal, and wraps the signals in a SignalSet named after
 * the file, with a new summary. Run shows that source in a GraphWindow, with the optional video
 * path, and blocks until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dormelia.Utils;
using DynamicGraph;

namespace Example
{
    /// <summary>Shows every channel of an SNSR file in a DynamicGraph window.</summary>
    public static class GraphExample
    {
        /// <summary>
        /// New signals take these colors in order of first appearance, wrapping after eight, so the
        /// ninth channel is red again.
        /// </summary>
        static readonly Color[] Colors = { Color.Red, Color.Blue, Color.Green, Color.DarkOrange, Color.Purple, Color.Brown, Color.Teal, Color.Black };

        public static void Run(string file, string video)
        {
            StaticSignalSource source = Open(file);
            Application.Run(new GraphWindow(new List<SignalSource> { source }, source.Signals.Summary, video));
        }

        /// <summary>
        /// One Signal per channel name, holding that channel's samples from every block in file
        /// order, in a SignalSet with a SummaryControl; saves and exports go to the file's folder.
        /// </summary>
        public static StaticSignalSource Open(string file)
        {
            List<Signal> signals = new List<Signal>();
            long startTime = long.MaxValue;
            SnsrFileReader reader = new SnsrFileReader();
            reader.Open(file);
            for (SnsrBlock block = reader.ReadBlock(); block != null; block = reader.ReadBlock())
            {
                foreach (SnsrChannel channel in block.Channels)
                {
                    // Matching is by name only, so a later block's channel keeps the first block's
                    // rate and color.
                    Signal signal = signals.Find(s => s.Name == channel.Name);
                    if (signal == null)
                    {
                        signal = new Signal(channel.Name, channel.SampleRate, Colors[signals.Count % Colors.Length], true);
                        signals.Add(signal);
                    }
                    List<timestampedDouble> samples = new List<timestampedDouble>();
                    for (int i = 0; i < channel.Data.Count; i++)
                        samples.Add(new timestampedDouble(channel.TimeStamp.Ticks + (long)(i * 1e7 / channel.SampleRate), channel.Data[i]));
                    signal.Append(samples);
                    // Stays long.MaxValue when the file has no channels, so StartTime is set only
                    // when a signal exists.
                    startTime = Math.Min(startTime, channel.TimeStamp.Ticks);
                }
            }
            reader.Close();

            SignalSet set = new SignalSet(Path.GetFileNameWithoutExtension(file));
            set.AddSignals(signals);
            if (signals.Count > 0) set.StartTime = startTime;
            set.Summary = new SummaryControl();
            StaticSignalSource source = new StaticSignalSource(set);
            // GetFullPath comes first, so a bare file name still gives its folder rather than an
            // empty string.
            source.WorkingFolder = Path.GetDirectoryName(Path.GetFullPath(file));
            return source;
        }
    }
}
