/*
 * Declares the states a signal source can be in and the contract every source offers. It covers
 * connecting, collecting in a CollectionMode with pause and resume, saving and CSV export,
 * selected or magnified subsets, a legend view, and the Listener that receives its reports.
 */
using System.Windows.Forms;

namespace DynamicGraph {
	/// <summary>
	/// Idle is the zero default; Monitoring and Recording match the two collection modes.
	/// </summary>
	public enum SourceState {
		Idle = 0,
		Monitoring,
		Recording,
		Static
	}

	public interface SignalSource {
		bool Initialize();
		SourceState State { get; }
		string StatusText { get; }
		bool Monitoring { set; get; }
		bool IsOwned { set; get; }
		bool IsCollecting { get; }
		bool CanCollect { get; }
		double RecordingLimit { get; }
		bool HasHistogram { get; }
		bool HasInclination { get; }
		string WorkingFolder { set; get; }
		Listener Watchman { get; set; }
		string KeyID { get; }
		string Name { get; }
		string Comment { get; set; }
		string DetailedName { get; }
		bool Connected { get; }
		bool Connect();
		bool Disconnect();
		SignalSet Signals { get; }
		void ResetBuffers();
		bool Collecting { get; }
		/// <summary>
		/// The mode chooses between monitoring and recording.
		/// </summary>
		void StartCollecting(CollectionMode mode);
		void StopCollecting();
		void PauseCollecting();
		void ResumeCollecting();
		bool Saved { get; }
		string Save();
		string GetSaveFileName();
		void ExportToCSV(string filename);
		SignalSource GetSelectedSubset();
		SignalSource GetMagnifiedSubset(double xStart, double xEnd, double yStart, double yEnd);
		LegendSignalSource GetLegendSignalSource();
		void ToggleSignal(int n);
	}
}
