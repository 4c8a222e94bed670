// STAND-IN: replaces the Windows Media Player ActiveX control (AxWMPLib), a renderer and host
// program that is not rebuilt here. It plays nothing: it reads the media's duration in seconds from
// a text file next to the video named <video>.duration (0 when there is none), keeps a position and
// a play state, raises PlayStateChange (3 playing, 2 paused, 1 stopped) and draws the position as
// text. It has only the members SynchronizedVideo and its designer use.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using WMPLib;

namespace AxWMPLib
{
    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);

    public class _WMPOCXEvents_PlayStateChangeEvent
    {
        public int newState;

        public _WMPOCXEvents_PlayStateChangeEvent(int newState)
        {
            this.newState = newState;
        }
    }

    public class AxWindowsMediaPlayer : Control, ISupportInitialize
    {
        private string url = "";
        private IWMPControls controls;
        private IWMPPlaylist playlist = new IWMPPlaylist(null);
        private IWMPSettings playerSettings = new IWMPSettings();
        internal int playState = 0;

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

        public AxWindowsMediaPlayer()
        {
            controls = new IWMPControls(this);
        }

        public AxHost.State OcxState { get; set; }
        public string uiMode { get; set; }
        public IWMPSettings settings { get { return playerSettings; } }
        public IWMPControls Ctlcontrols { get { return controls; } }
        public IWMPPlaylist currentPlaylist { get { return playlist; } }

        /// <summary>
        /// A file path after "file:\\". Setting it loads the media and, with settings.autoStart,
        /// plays it.
        /// </summary>
        public string URL
        {
            get { return url; }
            set
            {
                url = value;
                string path = url.StartsWith(@"file:\\") ? url.Substring(7) : url;
                double duration = 0;
                if (File.Exists(path + ".duration"))
                    duration = double.Parse(File.ReadAllText(path + ".duration"), CultureInfo.InvariantCulture);
                playlist = new IWMPPlaylist(new IWMPMedia(path, duration));
                if (playerSettings.autoStart)
                    controls.play();
            }
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal void SetPlayState(int state)
        {
            if (state != playState)
            {
                playState = state;
                Invalidate();
                if (PlayStateChange != null)
                    PlayStateChange(this, new _WMPOCXEvents_PlayStateChangeEvent(state));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);
            e.Graphics.DrawString(controls.currentPosition.ToString("0.00") + " s", Font, Brushes.White, 4, 4);
            base.OnPaint(e);
        }
    }
}
