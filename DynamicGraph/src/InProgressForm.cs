using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace DynamicGraph {
/// <summary>
/// Displays progress of a long-running operation such as saving or exporting.
/// The work runs on its own thread.  This form simply displays a progress bar
/// and provides the cancel button.
/// </summary>
public class InProgressForm : System.Windows.Forms.Form
{
	/// <summary>
	/// Signature a worker must have; it receives this form as its only argument and reports back
	/// through the Invoke methods.
	/// </summary>
	public delegate void WorkProc(object form);

	private delegate void DelegateProgress( double s );
	private delegate void DelegateUpdateMessage( string message );
	private delegate void DelegateThreadFinished();

	private DelegateProgress ThreadedProgress;
	private DelegateUpdateMessage ThreadedUpdateMessage;
	private DelegateThreadFinished ThreadedFinished;

	private Thread workerThread;
	private ManualResetEvent cancelEvent;

	/// <summary>
	/// Stays OK unless the cancel button sets it to Cancel; Finished copies it into DialogResult
	/// when the worker ends.
	/// </summary>
	private System.Windows.Forms.DialogResult 
		result = System.Windows.Forms.DialogResult.OK;

	WorkProc workProc;
	bool cancelled = false;		// true if user clicked the cancel button

	private System.Windows.Forms.Button buttonCancel;
	private System.Windows.Forms.Label labelMessage;
	private System.Windows.Forms.ProgressBar progressBar;
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Creates a new form to show progress of an operation.  The caller passes a
	/// pointer to the function to run in another thread, and this function prints
	/// progress and updates on this form.
	/// </summary>
	/// <param name="workProc">The function to invoke on a new thread.</param>
	public InProgressForm( WorkProc workProc )
	{
		//
		// Required for Windows Form Designer support
		//
		InitializeComponent();
		this.workProc = workProc;
		cancelEvent = new ManualResetEvent( false );
	}

	private void InProgressForm_Load(object sender, System.EventArgs e)
	{
		// The handlers are hooked up and the worker started in Load rather than in the
		// constructor, so the window handle exists before the worker's first Invoke, which needs
		// it.
		ThreadedProgress += new DelegateProgress( UpdateProgress );
		ThreadedUpdateMessage += new DelegateUpdateMessage( UpdateMessage );
		ThreadedFinished += new DelegateThreadFinished( Finished );
		cancelEvent.Reset();
		workerThread = new Thread( new ParameterizedThreadStart( workProc ) );
		workerThread.Start( this );
	}

	/// <summary>
	/// Causes the message string as designated by the caller to the form to be
	/// displayed.  The update is marshalled onto the form's thread.
	/// </summary>
	/// <param name="message">The message string to be displayed.</param>
    public void InvokeUpdateMessage(string message)
    {
		// Invoke blocks the worker until the UI thread has set the label.
		Invoke(ThreadedUpdateMessage, new Object[] { message});
    }

	public void UpdateMessage(string message)
	{
		labelMessage.Text = message;
	}

    public void InvokeUpdateProgress(double percent)
    {
        Invoke(ThreadedProgress, new Object[] { percent});
    }

    protected bool InvokeUpdateProgress(double progress, object ctx)
    {
        Invoke(ThreadedProgress, new Object[] { progress});

        return true;
    }

	/// <summary>
	/// Causes the progress bar to be updated with the parameter.
	/// <b>Note that this function can only be called in the object's thread context.</b>
	/// i.e. the worker thread doesn't call this function directly since the object
	/// is not in the same thread context.  This function always runs "in" object's
	/// thread context.  To invoke this function in the object's thread context
	/// use the InvokeUpdateProgress function.
	/// </summary>
	/// <param name="progress">The progress as a percentage between 0.0 (0%) and 1.0 (100%).</param>
	public void UpdateProgress( double progress )
	{
		// Clamping keeps the bar value within its range; for example 1.125 becomes 1.0.
		if ( progress < 0.0 ) progress = 0.0;
		if ( progress > 1.0 ) progress = 1.0;
		// The bar uses the default 0 to 100 range; for example 0.375 becomes 37.
		progressBar.Value = (int) ( progress * 100 );
	}

	/// <summary>
	/// Invokes the Finished() function in the proper context to get the
	/// UI updated.
	/// </summary>
	public void InvokeFinished()
	{
		// Order matters: the label and the full bar are shown first, and setting DialogResult last
		// closes the modal dialog and returns from ShowDialog. It is not waited for: Mono raises
		// FormClosing inside that setter, and FormClosing waits for this thread to end.
		Invoke( ThreadedUpdateMessage, new Object[] { "Finished" } );
		Invoke( ThreadedProgress, new Object[] { 1.0d } );
		BeginInvoke( ThreadedFinished );
	}

	private void Finished()
	{
		this.DialogResult = result;
	}

	private void InProgressForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		// Pumps messages until the worker ends. A blocking wait here would stall, because the
		// worker's Invoke calls can only complete on this thread.
		if ( workerThread != null )
			while ( workerThread.IsAlive )
				System.Windows.Forms.Application.DoEvents();
	}

	private void buttonCancel_Click(object sender, System.EventArgs e)
	{
		// The worker keeps running after this; Close then waits for it in FormClosing.
		cancelEvent.Set();
		cancelled = true;
		buttonCancel.Enabled = false;
		// Set before Close so that Finished, run when the worker ends, reports Cancel as the
		// dialog result.
		result = DialogResult.Cancel;
		Close();
	}

	public bool Cancelled
	{
		get { return cancelled; }
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
			{
				components.Dispose();
			}
			cancelEvent.Close();
		}
		base.Dispose( disposing );
	}


	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
			this.buttonCancel = new System.Windows.Forms.Button();
			this.labelMessage = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
		this.SuspendLayout();
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(409, 98);
			this.buttonCancel.Margin = new System.Windows.Forms.Padding(4);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(100, 28);
			this.buttonCancel.TabIndex = 8;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.UseWaitCursor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// labelMessage
			// 
			this.labelMessage.Location = new System.Drawing.Point(16, 14);
			this.labelMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(493, 25);
			this.labelMessage.TabIndex = 7;
			this.labelMessage.Text = "Progress...";
			this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.labelMessage.UseWaitCursor = true;
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(16, 42);
			this.progressBar.Margin = new System.Windows.Forms.Padding(4);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(493, 28);
			this.progressBar.TabIndex = 6;
			this.progressBar.UseWaitCursor = true;
			// 
			// InProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(529, 142);
			this.ControlBox = false;
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.labelMessage);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Margin = new System.Windows.Forms.Padding(4);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InProgressForm";
			this.Padding = new System.Windows.Forms.Padding(5);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "In Progress";
			this.Load += new System.EventHandler(this.InProgressForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.InProgressForm_FormClosing);
		this.ResumeLayout(false);
	}
	#endregion
}
}
