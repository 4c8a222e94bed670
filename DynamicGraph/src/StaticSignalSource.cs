using System;
using System.IO;
using System.Windows.Forms;

namespace DynamicGraph
{
	/// <summary>
	/// A signal source holding static, previously loaded data.
	/// </summary>
	public class StaticSignalSource : SignalSource
	{
		string      workingFolder;

		Listener    watchman = null;
		bool        monitoring = false;

		bool        isOwned = false;

		string      keyid = "StaticSignalSource";
		string      name = "Static Signal Source";
		string      comment = null;
		string      detailedName = "Static Signal Source";

		SignalSet   set;

		bool        saved = false;
		bool        okay = true;
		string      saveFileName = null;
		string      loadFilename;

		string      exportFilename = "dormelia.csv";

		/// <summary>
		/// Privately stores a watchman (that which determines data validity; e.g. echo watchman)
		/// </summary>
		public Listener Watchman
		{
			get { return this.watchman; }
			set { this.watchman = value; }
		}

		/// <summary>
		/// Constructor which accepts a signal set as a parameter, allowing the user to
		/// specify the signal set to which this object points.
		/// </summary>
		/// <param name="set">The SignalSet that is the static member of the set.</param>
		public StaticSignalSource( SignalSet set )
		{
			this.set = set;
		}

		/// <summary>
		/// The constructor leaves the SignalSet member empty; the signals
		/// are assigned later through the Signals property.
		/// </summary>
		public StaticSignalSource()
		{
			this.set = null;
		}

		/// <summary>
		/// Initialize the static source to be used.  It is already loaded
		/// from a file purposefully stated to do so.
		/// </summary>
		/// <returns>Always true.</returns>
		public bool Initialize()
		{
			return true;
		}

		/// <summary>
		/// Overload the state field
		/// </summary>
		/// <returns>The state of this object.</returns>
		public SourceState State
		{
			get { return SourceState.Static; }
		}

		public string StatusText
		{
			get { return "Static Data"; }
		}

		/// <summary>
		/// Monitoring state; setting it has no effect for a static source.
		/// </summary>
		public bool Monitoring
		{
			get { return monitoring; }
			// Writes are ignored, so Monitoring stays false.
			set { }
		}

		public bool IsOwned
		{
			get { return isOwned; }
			set { isOwned = value; }
		}

		/// <summary>
		/// Displays true if we are currently collecting based on the statemonitor state member.
		/// Always false for static.
		/// <returns>true if we are collecting data based on the state monitor.</returns>
		/// </summary>
		public bool IsCollecting
		{
			get { return false; }
		}

		/// <summary>
		/// This function is intended to return true when this source is able to collect
		/// but NEVER WILL EVER!
		/// </summary>
		public bool CanCollect
		{
			get { return false; }
		}

		/// <summary>
		/// No recording limit for static data.
		/// </summary>
		public double RecordingLimit
		{
			get { return 0d; }
		}

		/// <summary>
		/// Indicates whether a signal histogram is already available, saving an
		/// FFT operation.</summary>
		public bool HasHistogram
		{
			get { return true; }
		}

		/// <summary>
		/// Indicates whether inclination data is available.
		/// </summary>
		public bool HasInclination
		{
			get { return false; }
		}

		/// <summary>
		/// For working in the directories of the current static...
		/// </summary>
		public string WorkingFolder
		{
			get { return workingFolder; }
			set { workingFolder = value; }
		}

		/// <summary>
		/// Makes available the KeyID from this object.
		/// </summary>
		public string KeyID
		{
			get { return keyid; }
			set { keyid = value; }
		}

		/// <summary>
		/// Allows us to copy the name from this source.
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>Allows reading and write the Comment field.
		/// </summary>
		public string Comment
		{
			get { return comment; }
			set { comment = value; }
		}

		/// <summary>Allows reading and write the DetailedName field.
		/// </summary>
		public string DetailedName
		{
			get { return detailedName; }
			set { detailedName = value; }
		}

		/// <summary>Allows simple access to a member which determines
		/// whether the source is connected or not.  Useful in Network sources.
		/// </summary>
		public bool Connected
		{
			get { return true; }		// always connected!
		}

		/// <summary>
		/// For collection sources, connect
		/// </summary>
		public bool Connect()
		{
			return true;
		}

		/// <summary>
		/// For collection sources, disconnect.
		/// </summary>
		public bool Disconnect()
		{
			return true;
		}

		/// <summary>
		/// Simple read and write access for the Signals that this object contains.
		/// </summary>
		public SignalSet Signals
		{
			get { return set; }
			set { set = value; }
		}

		/// <summary>
		/// Provide a function to reset all the sets to reset the buffers
		/// </summary>
		public void ResetBuffers()
		{
			// Requires Signals to be set; a null set throws here.
			foreach ( Signal s in set.Signals )
				s.ResetFFT();
		}

		/// <summary>
		/// Something not applicable to a datafile-based source.
		/// </summary>
		public bool Collecting { get { return false; } }

		/// <summary>
		/// Something not applicable to a datafile-based source.
		/// </summary>
		public void StartCollecting( CollectionMode mode )
		{
		}

		/// <summary>
		/// Something not applicable to a datafile-based source.
		/// </summary>
		public void StartRecording()
		{
		}

		/// <summary>
		/// Something not appliable to a datafile-based source.
		/// </summary>
		public void StopCollecting()
		{
		}

		/// <summary>
		/// Something not applicable to a datafile-based source.
		/// </summary>
		public void PauseCollecting()
		{
		}

		/// <summary>
		/// Something not applicable to a datafile-based source.
		/// </summary>
		public void ResumeCollecting()
		{
		}

		/// <summary>
		/// Access to the saved and okay static flags.
		/// </summary>
		public bool Saved
		{
			get { return saved; }
		}

		/// <summary>
		/// Access to the saved and okay static flags.
		/// </summary>
		public bool Okay
		{
			get { return okay; }
		}

		/// <summary>
		/// The LoadFilename that was stored when StaticSource was saved.
		/// Used to find the directory when loading data.
		/// </summary>
		public string LoadFilename
		{
			get { return loadFilename; }
			set { loadFilename = value; }
		}


		/// <summary>
		/// Allows read-only access to the saveFileName which retains the
		/// full path and filename of the saved data when saved.
		/// </summary>
		/// <returns>The full filename including path where the file was saved.</returns>
		public string GetSaveFileName()
		{
			return saveFileName;
		}

		/// <summary>
		/// Special function to write the signal set to disk.
		/// </summary>
		/// <param name="o"></param>
		private void InnerSave( object o )
		{
			// Runs on the worker thread started by InProgressForm, which passes itself as o; all
			// UI updates go through its Invoke methods.
			InProgressForm caller = (InProgressForm) o;
			Dormelia.Utils.SnsrFileWriter writer = new Dormelia.Utils.SnsrFileWriter();

			try
			{
				// The name is folder\keyid-StartTime.snsr with StartTime zero-padded to 16 digits,
				// so keyid "StaticSignalSource" and StartTime 42 give
				// "StaticSignalSource-0000000000000042.snsr". A null set throws here and is
				// reported by the catch.
				saveFileName = workingFolder + @"\" + keyid + "-" + set.StartTime.ToString("0000000000000000") + ".snsr";
            
				caller.InvokeUpdateMessage( "Creating " + saveFileName + "..." );

				writer.Open(saveFileName);

				caller.InvokeUpdateMessage( "Saving file header..." );
				caller.InvokeUpdateProgress( 0.125 );
			
				Dormelia.Utils.SnsrBlock block = new Dormelia.Utils.SnsrBlock();

				block.MetaData.Add("Generator",				"crap");
				block.MetaData.Add("Device.Name",			"CX1_9999");
				block.MetaData.Add("Device.Model",			"CX1");
				block.MetaData.Add("Device.SerialNumber",	"9999");
				block.MetaData.Add("Device.ProcString",		"R001-186-V2,2");
				block.MetaData.Add("Device.Interface",		"Ethernet:192.168.1.101)");
			
				// for each signal, write its data from set
				int i = 0;
				foreach ( Signal s in set.Signals )
				{
					caller.InvokeUpdateMessage( "Saving signal " + s.Name + "..." );
					// The bar starts at 0.125 and adds 1/6 per signal, so the first signal shows
					// 0.292 and the fifth 0.958. From the sixth signal on, the value passes 1.0
					// and UpdateProgress clamps it.
					caller.InvokeUpdateProgress( 0.125 + (i + 1) / 6.0 );

					Dormelia.Utils.SnsrChannel channel = new Dormelia.Utils.SnsrChannel( s.Name );
					channel.Encoding = Dormelia.Utils.SnsrChannel.enEncoding.SnsrDouble;
					channel.SampleRate = s.Hertz;
					// The channel start time is the first sample's tick count, so every signal
					// needs at least one sample; an empty one throws and ends the save through the
					// catch.
					channel.TimeStamp = new DateTime( s.RawData[0].timeStamp );

					foreach ( timestampedDouble d in s.RawData )
						channel.Data.Add( d.data );
                
					block.Channels.Add( channel );
				i++;
				}

				// The whole block, header metadata and all channels, is written in one call after
				// every channel is filled.
				writer.WriteBlock( block, true );

				caller.InvokeUpdateMessage( "Closing file..." );
				writer.Close();

				caller.InvokeFinished();
				// Set only on this path, after the dialog has been told to close.
				saved = true;
			}
			catch ( Exception e )
			{
				// A close that fails again is not reported over the first error.
				try { writer.Close(); } catch ( Exception ) { }
				// The message box is shown from the worker thread. InvokeFinished must still
				// follow so that ShowDialog in Save returns.
				System.Windows.Forms.MessageBox.Show( "Unable to save file:\n\n" +
					saveFileName + "\n\n" + e.Message, "File Error",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error );
				caller.InvokeFinished();
				// Any failure sets okay to false, and nothing here sets it back.
				okay = false;
			}
		}

		/// <summary>
		/// Saves this static to disk.
		/// </summary>
		/// <returns>Always null.</returns>
		public string Save()
		{
			// 1. save the in-memory signals into a file.
			InProgressForm progress = new InProgressForm( new InProgressForm.WorkProc( InnerSave ) );
			// Blocks until the worker calls InvokeFinished or the user cancels.
			progress.ShowDialog();
			progress.Close();
			return null;
		}

		/// <summary>
		/// This function exports the data to a simple rectangular ASCII
		/// CSV file with a header describing each column.
		/// </summary>
		private void InnerExportToCSV( object o )
		{
			InProgressForm caller = (InProgressForm) o;
			FileStream fs = null;
            
			try
			{
				caller.InvokeUpdateMessage( "Creating " + exportFilename + "..." );

				// Create the file for output
				fs = new FileStream( 
					exportFilename, FileMode.Create, 
					FileAccess.Write );
                
				// Attach a streamwriter
				StreamWriter sw = new StreamWriter( fs );

				// Write the header which is simply the signal names seperated by commas
				caller.InvokeUpdateMessage( "Writing header data..." );
				// The header is "Timestamp" followed by one column per signal in set order, and
				// the row loop below writes the columns in that same order.
				sw.Write( "Timestamp" );
                
				// There are as many rows as the longest signal has samples.
				int maxCount = 0;

				foreach ( Signal s in set.Signals )
				{
					sw.Write( "," + s.Name );
					if ( s.DataLength > maxCount )
						maxCount = s.DataLength;
				}
				sw.WriteLine();

				// Write the comma-separated values
				caller.InvokeUpdateMessage( "Writing signal data..." );
				// Each row is keyed on signal 0's i-th sample, so signal 0 must hold maxCount
				// samples. Indexing past its end throws, and the catch ends the export.
				for ( int i = 0; i < maxCount; i++ )
				{
					// This runs from 0 up to (maxCount-1)/maxCount, e.g. 399/400 = 0.9975 for the
					// last row; InvokeFinished later sets the bar to full.
					double progress = ( (double) i ) / maxCount;
					caller.InvokeUpdateProgress( progress );

					// Timestamps are taken from the first signal rather than the clock,
					// so that missing serial numbers do not cause timestamp errors.
					string line = new DateTime( set.Signals[0].RawData[i].timeStamp ).ToString("yyyy-MM-ddTHH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture);

					// Matches any sample whose timestamp equals signal 0's i-th timestamp,
					// whatever its index.
					TimeStampsMatch tsm = new TimeStampsMatch( set.Signals[0].RawData[i] );
					for ( int j = 0; j < set.Signals.Count; j++ )
					{
						if ( set.Signals[j].RawData.Count > i )
						{
							// Fast path: the sample at the same index carries the same timestamp.
							if ( set.Signals[j].RawData[i].timeStamp == set.Signals[0].RawData[i].timeStamp )
							{
								line += "," + set.Signals[j].RawData[i].data;
							}
							else
							{
								// Otherwise the whole list is scanned for the first sample with
								// that timestamp. If none has it, the cell is left empty so every
								// row keeps one field per header column.
								if( set.Signals[j].RawData.Exists( tsm.Match ) )
								{
									line += "," + set.Signals[j].RawData.Find( tsm.Match ).data;
								}
								else
								{
									line += ",";
								}
							}
						}
						else
						{
							// A signal with fewer than i+1 samples can still hold the timestamp at
							// an earlier index, so it is searched the same way.
							if( set.Signals[j].RawData.Exists( tsm.Match ) )
							{
								line += "," + set.Signals[j].RawData.Find( tsm.Match ).data;
							}
							else
							{
								line += ",";
							}
						}
					}

					sw.WriteLine( line );
				}
				caller.InvokeUpdateMessage( "Done" );

				// Closing the writer flushes buffered text and also closes fs, so the second Close
				// has no further effect.
				sw.Close();
				fs.Close();

				caller.InvokeFinished();
			}
			catch ( Exception e )
			{
				try { if ( fs != null ) fs.Close(); } catch ( Exception ) { }
				System.Windows.Forms.MessageBox.Show( "Unable to save file:\n\n" +
					exportFilename + "\n\n" + e.Message, "File Error",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error );
				caller.InvokeFinished();
			}
		}

		/// <summary>
		/// Exports the in-memory, currently-memory-mapped SignalSet to an ASCII
		/// CSV file.  Exports always out all available signals in the SignalSet
		/// including those that aren't enabled for graphing.
		/// </summary>
		/// <param name="filename">The filename where the data should be saved.</param>
		public void ExportToCSV( string filename )
		{
			// Kept in a field because the worker procedure receives only the form, not the file
			// name.
			exportFilename = filename;

			// 1. save the in-memory signals into a file.
			InProgressForm progress = new InProgressForm( new InProgressForm.WorkProc( InnerExportToCSV ) );
			progress.ShowDialog();
			progress.Close();
		}

		/// <summary>
		/// Returns a new datasource where the selected region is applied to the subset.
		/// </summary>
		/// <returns>A new datasource</returns>
		public SignalSource GetSelectedSubset()
		{
			StaticSignalSource source = new StaticSignalSource();

			source.WorkingFolder = workingFolder;
			source.Comment = "";
			// The copy keeps this source's folder, names, key and load file but gets an empty
			// comment.
			source.Name = new string( name.ToCharArray() );
			source.DetailedName = new string( detailedName.ToCharArray() );
			source.KeyID = new string( keyid.ToCharArray() );
			source.LoadFilename = loadFilename;
			source.Signals = set.GetSelectedSubset();
			source.Initialize();

			return source;			
		}

		/// <summary>
		/// Returns a new datasource holding only the given x and y window of the selection.
		/// </summary>
		/// <returns>A new datasource</returns>
		public SignalSource GetMagnifiedSubset( double xStart, double xEnd, double yStart, double yEnd )
		{
			StaticSignalSource source = new StaticSignalSource( set.GetMagnifiedSet( xStart, xEnd, yStart, yEnd ) );

			source.WorkingFolder = workingFolder;
			source.Comment = "";
			source.Name = new string( name.ToCharArray() );
			source.DetailedName = new string( detailedName.ToCharArray() );
			source.KeyID = new string( keyid.ToCharArray() );
			source.LoadFilename = loadFilename;
			source.Signals = set.GetMagnifiedSet( xStart, xEnd, yStart, yEnd );
			source.Initialize();

			return source;			
		}

		/// <summary>
		/// Returns a default LegendSignalSource for this object
		/// </summary>
		/// <returns>The legend signal source associated with this object.</returns>
		public LegendSignalSource GetLegendSignalSource()
		{
			// One category holds every signal in set order, so a position in it is the same index
			// that ToggleSignal takes.
			LegendSignalSource sources = new LegendSignalSource( this );

			LegendSignalCategory category = 
				new LegendSignalCategory( "Signals" );

			foreach ( Signal s in set.Signals )
				category.Signals.Add( s );

			sources.Categories.Add( category );

			return sources;
		}

		/// <summary>
		/// Toggles the active signal state when user clicks it off or on from 
		/// the legend.
		/// </summary>
		/// <param name="n">The signal index into the signal set to be toggled.</param>
		public void ToggleSignal( int n )
		{
			// n must be a valid index into set.Signals; only Enabled is flipped.
			set.Signals[n].Enabled = !set.Signals[n].Enabled;
		}
	}
	
	/// <summary>
	/// Supplies a predicate for List.Exists and Find that matches samples by exact timestamp
	/// equality, ignoring the value.
	/// </summary>
	public class TimeStampsMatch
	{
		private timestampedDouble m_TimestampD;
		public TimeStampsMatch( timestampedDouble TimestampD )
		{
			m_TimestampD = TimestampD;
		}

		public timestampedDouble TimestampD
		{
			get { return this.m_TimestampD; }
			set { this.m_TimestampD = value; }
		}

		public Predicate <timestampedDouble> Match
		{
			// Each read returns a new delegate that compares against the current TimestampD.
			get { return new Predicate <timestampedDouble>( IsMatch ); }
		}

		private bool IsMatch( timestampedDouble dt )
		{
			if ( dt.timeStamp == m_TimestampD.timeStamp )
				{ return true; }
			else
				{ return false; }
		}
	}
}
