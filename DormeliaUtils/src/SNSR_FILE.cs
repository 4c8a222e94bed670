using System;
using System.Collections.Generic;

//-------------------------------------------------------------------
// Dormelia - Platform for Community Data Logging
//-------------------------------------------------------------------
// This program enables physical scientists and technically 
// literate hobbyists to build a distributed data collection and
// processing application. Dormelia is useful when your sensor array
// is measuring related events over a large geographic extent and
// a common time reference is required.
//-------------------------------------------------------------------

namespace Dormelia.Utils
{
    /// <summary>A data block is the container for multiple channels
    ///for a single sensor package.</summary>
    public class SnsrBlock
    {
        //These data members may be accessed directly
	    public Dictionary<string,string>  MetaData = new Dictionary<string,string>();
        /// <summary>
        /// Channel order is kept in the file and on reading.
        /// </summary>
        public List<SnsrChannel>          Channels = new List<SnsrChannel>();
	  
        /// <summary>
        /// Multi-line text with channels numbered from 1.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
	
            //Display header information
            sb.AppendFormat("Meta Data = {0}\n",MetaData.Count);
            foreach (KeyValuePair<string,string> kvp in MetaData)
            {
                sb.AppendFormat("\t{0} = {1}\n", kvp.Key, kvp.Value);
            }
            sb.AppendFormat("Channels = {0}\n",Channels.Count);

            //Parse each data channel
            int chcnt = 1;
            foreach (SnsrChannel chan in Channels)
            {
                sb.AppendFormat("Channel({0}):\n{1}",chcnt++, chan.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>The SnsrChannel class represents a time signal of evenly sampled
    ///data. Information regarding the start time and frequency are saved along
    ///with desriptive tags (units, etc).</summary>
    public class SnsrChannel
    {
        public enum enEncoding
        {
            /// <summary>
            /// These numbers are the codes stored in the file; the reader rejects any other code.
            /// </summary>
            SnsrDouble      = 0,//!< IEEE Double Precision
            SnsrSingle      = 1,//!< IEEE Single Precision
        };

        //These data members may be accessed directly
        public string          Name       = "";
        /// <summary>
        /// Defaults to local time, but only ticks are written and a read-back stamp has Kind Utc.
        /// </summary>
        public DateTime        TimeStamp  = DateTime.Now;
        /// <summary>
        /// Not checked on write; 0 is stored as is.
        /// </summary>
        public double          SampleRate = 0;
        public enEncoding      Encoding   = enEncoding.SnsrDouble;

        /// <summary>
        /// Held as doubles; for SnsrSingle they are narrowed to float when written.
        /// </summary>
        public List<double>                 Data     = new List<double>();
        /// <summary>
        /// The reader replaces this dictionary only when the stored metadata is non-empty.
        /// </summary>
        public Dictionary<string, string>   MetaData = new Dictionary<string,string>();

        
        public SnsrChannel()
        {
        }

        public SnsrChannel(string name) 
        {
            Name = name;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //Display header information
            sb.AppendFormat("Name       = {0}\n",Name);
            // '/' and ':' here become the current culture's date and time separators.
            sb.AppendFormat("TimeStamp  = {0}\n",TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.ffffff"));
            sb.AppendFormat("SampleRate = {0}\n",SampleRate);
            sb.AppendFormat("Encoding   = {0}\n",Encoding);
            sb.AppendFormat("Data.Count = {0}\n",Data.Count);
            sb.AppendFormat("Meta Data  = {0}\n",MetaData.Count);
            foreach (KeyValuePair<string,string> kvp in MetaData)
            {
                sb.AppendFormat("\t{0} = {1}\n", kvp.Key, kvp.Value);
            }
            return sb.ToString();
        }
    }	

    /// <summary>SnsrException is used to notify the caller of a serious failure</summary>
    public class SnsrException : Exception
    {
        /// <summary>
        /// Format goes through String.Format, so literal braces in it must be doubled. Args are
        /// inserted as text.
        /// </summary>
        public SnsrException(string Format, params object[] Args) : base(String.Format(Format, Args)) { }
        /// <summary>
        /// Message only, with no stack trace.
        /// </summary>
        public override string ToString() { return "SnsrException: " + Message; }
    }
}
