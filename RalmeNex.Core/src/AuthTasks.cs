/*
 * Holds the fixed text names of authorization tasks as public static readonly strings, one field
 * per task, with no methods or state beyond them. Because the fields are readonly rather than
 * const, callers read the text at run time instead of copying it into their own compiled code.
 */
namespace RalmeNex
{
	/// <summary>
	/// The set of known authorization task names. To be used throughout the MICR Imaging WEB
	/// Systems to refer to tasks performed.
	/// </summary>
	public static class AuthTasks
	{
		#region Statics

		/// <summary>
		/// Field names are shortened forms while the values are full phrases, so code that refers
		/// to a field keeps working when its text changes, but any stored copy of the old text
		/// would no longer equal it.
		/// </summary>
		public static readonly string AcctAbaMgmt = "Account ABA Management";
		public static readonly string AcctLocMgmt = "Account Location Management";
		public static readonly string AcctMgmt = "Account Management";
		public static readonly string AddToDeposit = "Add to Deposits";
		public static readonly string AdminRpts = "Administrative Reports";
		public static readonly string CancDeposit = "Cancel Deposits";
		public static readonly string DelItems = "Delete Items";
		public static readonly string GrpMgmt = "Group Management";
		public static readonly string LocMgmt = "Location Management";
		public static readonly string NewDeposit = "New Deposits";
		/// <summary>
		/// Unlike most of its neighbours this value is singular ('Deposit'), so it has to be used
		/// exactly as written.
		/// </summary>
		public static readonly string PurgeCancDeposit = "Purge Cancelled Deposit";
		public static readonly string PurgeDelItems = "Purge Deleted Items";
		public static readonly string QueryDB = "Query Database";
		public static readonly string RoleMgmt = "Role Management";
		public static readonly string SubmitDeposit = "Submit Deposits";
		public static readonly string UserMgmt = "User Management";
		public static readonly string UserRpts = "User Reports";
		public static readonly string NotifOfSubmit = "Notification Of Submit";
		public static readonly string UnsubmitDeposit = "Unsubmit Deposit";
		public static readonly string ViewSubmittedDeposits = "View Submitted Deposits";
		public static readonly string RevertCapturingDeposit = "Revert Capturing Deposit";
		public static readonly string OnlineStoreMgmt = "Online Store Management";
		public static readonly string ModifyExpectedBalance = "Modify Expected Balance";
		public static readonly string SubmitOutofBalance = "Submit Out of Balance Deposits";
		public static readonly string SystemInformation = "System Information";
		public static readonly string OnlineStoreAccess = "Online Store Access";
		public static readonly string Downloads = "Downloads";
		public static readonly string GenerateX9 = "Generate X9";
		public static readonly string VerifyChecks = "Verify Checks";
		public static readonly string PrintIRD = "Print IRDs";
		public static readonly string ViewRedacted = "View Redacted Data";

		#endregion
	}
}
