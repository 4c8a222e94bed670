// STAND-IN: replaces the Windows Media Player type library (WMPLib) for the AxWindowsMediaPlayer
// stand-in. Only the members SynchronizedVideo uses.
using System.Collections.Generic;
using AxWMPLib;

namespace WMPLib
{
    public class IWMPControls
    {
        private AxWindowsMediaPlayer player;
        private double position = 0;

        internal IWMPControls(AxWindowsMediaPlayer player)
        {
            this.player = player;
        }

        /// <summary>
        /// Seconds from the start of the media.
        /// </summary>
        public double currentPosition
        {
            get { return position; }
            set { position = value; player.Invalidate(); }
        }

        /// <summary>
        /// "pause" is available while playing.
        /// </summary>
        public Dictionary<string, bool> isAvailable
        {
            get { return new Dictionary<string, bool> { { "pause", player.playState == 3 } }; }
        }

        public void play() { player.SetPlayState(3); }
        public void pause() { player.SetPlayState(2); }
        public void stop() { position = 0; player.SetPlayState(1); }
    }

    public class IWMPPlaylist
    {
        private List<IWMPMedia> items = new List<IWMPMedia>();

        internal IWMPPlaylist(IWMPMedia media)
        {
            if (media != null)
                items.Add(media);
        }

        public IWMPMedia this[int index] { get { return items[index]; } }
    }

    public class IWMPMedia
    {
        internal IWMPMedia(string sourceURL, double duration)
        {
            this.sourceURL = sourceURL;
            this.duration = duration;
        }

        public string sourceURL { get; private set; }
        /// <summary>
        /// Seconds.
        /// </summary>
        public double duration { get; private set; }
    }

    public class IWMPSettings
    {
        public bool autoStart { get; set; }
        public int volume { get; set; }
    }
}
