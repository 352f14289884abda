namespace RalmeNex
{
	///<summary>
	///</summary>
	public enum BatchStatus
		: short
	{
		Pending = 0,
		/// <summary>
		/// Locked batches report Submitted even if they were already submitted, so this value alone
		/// does not show that a submission is still waiting.
		/// </summary>
		Submitted = 1,		//this is the status a locked batch will have, even if it was already submitted
		Cancelled = 3,
		Submitting = 4,		// This batch is being submitted
		Capturing = 5,		// Item Controller
		PendingVerification = 15,	// Item Controller
		Verifying = 16,				// Item Controller
		/// <summary>
		/// The values rise through the file stages, from 19 to 30, with gaps between them.
		/// </summary>
		CreatingFile = 19,	// Packaging file to transmit
		FileCreated = 20,	// The file transmission is created
		FileTransmitted = 25,	// The file has been transmitted
		FileAccepted = 30,	// The file has been received and acknowledged
		Rebuilding = 35,	// Finishing the image field gather process
		Undefined = 100 
	}
}
