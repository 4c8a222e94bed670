using System;
using System.Windows.Forms;

namespace DynamicGraph
{
    /// <summary>
    /// A form to show a synchronized video player
    /// </summary>
    public partial class SynchronizedVideo : Form
    {
        /// <summary>
        /// All ticks here are DateTime ticks, 10,000,000 per second.
        /// </summary>
        long startTick = 0;                 // in ticks
        long endTick = 0;                   // in ticks
        long selectedTick = -1;             // if >= 0, a valid data tick chosen in parent
        string videoName = null;            // file from which to play
        double duration = 0.0;              // length of video in seconds
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filename">file to open/play</param>
        /// <param name="startTick">time of video start in ticks</param>
        public SynchronizedVideo(string filename, long startTick)
        {
            InitializeComponent();
            videoName = filename;
            this.startTick = startTick;
        }

        /// <summary>
        /// Select a time in this video corresponding to a time in the parent data
        /// </summary>
        public long SelectedTick 
        { 
            get { return selectedTick; } 
            set 
            {
                if (value >= startTick && value < endTick)
                {
                    selectedTick = value;
                    double rangeTicks = endTick - startTick;
                    double positionSeconds = duration * (selectedTick - startTick) / rangeTicks;
                    SetPosition(positionSeconds);
                }
                else
                {
                    selectedTick = -1;
                    SetPosition(-1.0);
                }
            } 
        }
        public bool Ready { get { return false; } }
        /// <summary>
        /// Set playback time to the given number of seconds
        /// </summary>
        /// <param name="seconds"></param>
        private void SetPosition(double seconds)
        {
            if (seconds < 0.0)
            {
                videoPlayer.Ctlcontrols.stop();
            }
            else
            {
                videoPlayer.Ctlcontrols.currentPosition = seconds;
                videoPlayer.Ctlcontrols.play();
                if (videoPlayer.Ctlcontrols.isAvailable["pause"] == true)
                    videoPlayer.Ctlcontrols.pause();
            }
            UpdateInfo();
        }
        /// <summary>
        /// Requires a media item in the current playlist. endTick is derived from the media
        /// duration: 12.5 s gives startTick + 125,000,000.
        /// </summary>
        private void UpdateInfo()
        {
            WMPLib.IWMPPlaylist pl = videoPlayer.currentPlaylist;
            WMPLib.IWMPMedia media = pl[0];
            duration = media.duration;
            endTick = startTick + (long)(duration * TimeSpan.TicksPerSecond);
            if (selectedTick < 0)
            {
                videoInfo.Text = media.sourceURL +
                    "\r\nNo corresponding video frame" +
                    "\r\nduration = " + media.duration.ToString("0.00");
            }
            else
            { 
                videoInfo.Text = media.sourceURL +
                    "\r\nposition = " + videoPlayer.Ctlcontrols.currentPosition.ToString("0.00s") +
                    "\r\nduration = " + media.duration.ToString("0.00s");
            }
        }

        /// <summary>
        /// Load the mpg file into the player
        /// </summary>
        private void SynchronizedVideo_Load(object sender, EventArgs e)
        {
            // No player controls are shown and sound is muted; positioning is done only through
            // SetPosition.
            videoPlayer.uiMode = "none";
            videoPlayer.settings.autoStart = true;
            videoPlayer.settings.volume = 0;
            videoPlayer.URL = @"file:\\" + videoName;
        }
        private void SynchronizedVideo_Shown(object sender, EventArgs e)
        {
            SetPosition(0.0);
        }

        private void videoPlayer_PlayStateChange(object sender, AxWMPLib._WMPOCXEvents_PlayStateChangeEvent e)
        {
            if (e.newState == 3)
                videoPlayer.Ctlcontrols.pause();
            else if (e.newState == 2)
                UpdateInfo();
        }
    }

}
