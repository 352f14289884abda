/*
 * Provides a template for processors that pass a target through pre-processing, the abstract
 * OnProcess and post-processing inside a timing scope and a System.Transactions scope. Process
 * clears the shared failure list, stops at the first stage returning false, and completes the
 * transaction only when every stage succeeds; exceptions and aborts become ProcessorFailureReason
 * entries and a false result. ToString reports those failures, or the name when there are none.
 * OnSetup runs from every constructor and OnTeardown from Dispose or the finalizer, each wrapped
 * so their exceptions surface as ProcessorException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using log4net;

namespace RalmeNex.Processors
{
	#region class ProcessorStatusEventArgs

	/// <summary>
	/// Carries the processor name and a status text to ProcessorStatus subscribers.
	/// </summary>
	[Serializable]
	public class ProcessorStatusEventArgs : EventArgs
	{
		#region private class members decls...

		private string _name;
		private string _status;

		#endregion

		#region constructors...

		public ProcessorStatusEventArgs(string name, string status)
		{
			this._name = name;
			this._status = status;
		}

		#endregion

		#region public properties...

		public string Name { get { return this._name; } }
		public string Status { get { return this._status; } }

		#endregion
	}

	#endregion

	#region class ProcessorFailureReason...

	[Serializable]
	public class ProcessorFailureReason
	{
		#region private class members decls...

		private string _processname;
		private string _reason;

		#endregion

		#region constructors...

		/// <summary>
		/// Whitespace-only values are rejected like null or empty ones, all with
		/// ArgumentNullException, so every failure entry has a non-blank name and reason.
		/// </summary>
		public ProcessorFailureReason(string ProcessorName, string Reason) {
			if ( String.IsNullOrEmpty(ProcessorName) || String.IsNullOrEmpty(ProcessorName.Trim()) ) {
				throw new ArgumentNullException("ProcessorName");
			}
			if ( String.IsNullOrEmpty(Reason) || String.IsNullOrEmpty(Reason.Trim()) ) {
				throw new ArgumentNullException("Reason");
			}
			this._processname = ProcessorName;
			this._reason = Reason;
		}

		#endregion

		#region public properties...

		public string ProcessorName { get { return this._processname; } }
		public string Reason { get { return this._reason; } }

		#endregion
	}

	#endregion

	#region abstract ProcessorBase<T>

	public abstract class ProcessorBase<T, A> : IDisposable, IProcessor<T, A> where A : ProcessingArgs {
		#region protected/private class mmbers decls...

		private string _name;
		protected abstract bool OnProcess(T target, A args);

		private bool _allowNullTarget = false;

		private bool _disposed = false;

		/// <summary>
		/// Field initializers run before any constructor body, so this default stays unless the
		/// mode-taking constructor replaces it.
		/// </summary>
		private RalmeNex.Configuration.SystemModeConfigurationElement _mode = RalmeNex.Configuration.SystemModeConfigurationSection.GetDefaultSystemConfigurationMode();
		private Type _injectType = null;

		#endregion
		

		#region protected class members decls... 
		
		/// <summary>
		/// Setting this field directly leaves _TransactionScopeOption unchanged; only the
		/// UseTransactions setter keeps the two in step.
		/// </summary>
		protected bool _UseTransactions = true;
		protected List<ProcessorFailureReason> _failureReasons = new List<ProcessorFailureReason>();
		protected bool _audit = true;
		protected bool _processReturnValue = true;
		private ILog _Log = null;
		
		/// <summary>
		/// The default enum value is Required, matching the default true of _UseTransactions.
		/// </summary>
		protected System.Transactions.TransactionScopeOption _TransactionScopeOption = new System.Transactions.TransactionScopeOption();
		protected RalmeNex.Diagnostics.ThreadGlobalScopeOption _diagOption = RalmeNex.Diagnostics.ThreadGlobalScopeOption.Normal;
		#endregion protected class members decls... 

		#region protected construction... 
		/// <summary>
		/// setup runs after the name is stored so OnSetup can use it, but before a derived
		/// constructor's body, so overrides cannot rely on fields that body assigns.
		/// </summary>
		protected ProcessorBase(string name) {
			this._name = name;
			setup();
		}

		protected ProcessorBase(string name, RalmeNex.Configuration.SystemModeConfigurationElement mode) {
			this._name = name;
			this._mode = mode;
			setup();
		}

		protected ProcessorBase(string name, Type injectType) {
			this._name = name;
			this._injectType = injectType;
			setup();
		}

		/// <summary>
		/// Teardown still runs on this path, so OnTeardown may execute on the finalizer thread when
		/// Dispose was never called.
		/// </summary>
		~ProcessorBase() {
			Dispose(false);
		}

		#endregion  protected construction...

		#region public properties...
		/// <summary>
		/// The name of the Processor
		/// </summary>
		public string Name {
			get { return this._name; }
			set { this._name = value; }
		}

		/// <summary>
		/// Determines whether or not the processor operates inside a Transaction scope
		/// </summary>
		public bool UseTransactions {
			get {
				return this._UseTransactions;
			}
			// Required joins an ambient transaction or starts one; Suppress runs the stages with
			// no ambient transaction.
			set {
				this._UseTransactions = value;
				if ( this._UseTransactions ) {
					this._TransactionScopeOption = System.Transactions.TransactionScopeOption.Required;
				}
				else {
					this._TransactionScopeOption = System.Transactions.TransactionScopeOption.Suppress;
				}
			}
		}

		/// <summary>
		/// Specifies whether the processor allows a NULL target
		/// </summary>
		public bool AllowNullTarget {
			get { return this._allowNullTarget; }
			set { this._allowNullTarget = value; }
		}

		/// <summary>
		/// A read-only collection of <b>ProcessorFailureReasons</b>
		/// </summary>
		public ReadOnlyCollection<ProcessorFailureReason> FailureReasons {
			get {
				// The wrapper reflects later changes, and Process clears the list at the start of
				// each call, so it holds only the latest run's failures.
				return this._failureReasons.AsReadOnly();
			}
		}

		/// <summary>
		/// Determines if this processor's action will cause an audit trail to be created, if applicable
		/// </summary>
		public bool Audit {
			get {
				return this._audit;
			}
			set {
				this._audit = value;
			}
		}

		public RalmeNex.Configuration.SystemModeConfigurationElement Mode {
			get {
				return this._mode;
			}
		}

		public Type InjectType {
			get {
				return this._injectType;
			}
			set {
				this._injectType = value;
			}
		}

		#endregion 

		/// <summary>
		/// Processes the supplied target
		/// </summary>
		/// <param name="target">The type to process</param>
		/// <returns>True if processing was successful and produced no errors</returns>
		public bool Process(T target, A args) {
			if ( this._disposed )
				throw new ObjectDisposedException(GetType().FullName);

			// The timing label holds the target's ToString, or [null], plus the type name; the
			// marks below record each stage's completion.
			using ( var timed = RalmeNex.Diagnostics.Timing.TimingScope.Create(String.Format("{0}, target = {1} ({2})", 
				 Name,
				 target==null? "[null]": target.ToString(),
				 typeof(T).Name) )) {


				//--> begin transaction scope

				try {
					// The option is read on each call, so a change to UseTransactions applies from
					// the next Process.
					using ( System.Transactions.TransactionScope _tX = new System.Transactions.TransactionScope(this._TransactionScopeOption) ) {
						bool completeScope = false;

						try {
							// clear existing failures before processing...
							this._processReturnValue = true;
							this._failureReasons.Clear();

							bool retVal = true;

							// perform pre-processing
							retVal &= this.OnBeforeProcessing(target, args);
							timed.SetMark("Pre-processing complete.");

							// if pre-processing 'failed' then exit with false
							if ( !retVal )
								return retVal;

							// processing
							retVal &= this.OnProcess(target, args);
							timed.SetMark("Processing complete.");
							if ( !retVal ) {
								// ToString here lists the recorded failures; a failure containing
								// "Item does not match ItemType" is logged at Debug, any other at
								// Info.
								if ( ToString().IndexOf("Item does not match ItemType") < 0 )
									Log.InfoFormat("The processor reported at least one failure : {0}", ToString());
								else
									Log.DebugFormat("The processor reported at least one failure : {0}", ToString());
								// Post-processing is skipped on this path, so OnAfterProcessing's
								// status notification is never raised.
								return retVal;
							}

							// perform post-processing
							retVal &= this.OnAfterProcessing(target, args);
							timed.SetMark("Post-processing complete.");
							completeScope = retVal;

							return retVal;
						}
						catch ( Exception op_ex ) {
							// An exception from any stage becomes a failure entry carrying its
							// message and a false result instead of propagating.
							this._failureReasons.Add(new ProcessorFailureReason(this._name, op_ex.Message));
							Log.Error(op_ex);
							return false;
						}
						finally {
							// Complete runs only when every stage succeeded; false returns and
							// caught exceptions roll back the scope.
							if ( completeScope )
								_tX.Complete();
						}
					}
				}
				catch ( System.Transactions.TransactionAbortedException tx_ex ) {
					// Reached for exceptions outside the inner try, such as those from creating or
					// disposing the scope; a true result already returned inside becomes false
					// here.
					this._failureReasons.Add(new ProcessorFailureReason(this._name, tx_ex.Message));
					Log.Error(tx_ex);
					return false;
				}
				catch ( Exception ex ) {
					// Any other exception outside the inner try is recorded and logged the same
					// way.
					this._failureReasons.Add(new ProcessorFailureReason(this._name, ex.Message));
					Log.Error(ex);
					return false;
				}

				//<-- end of Process...
			}
		}

		/// <summary>
		/// Raised when the processor issues status/progress notifications about the operation
		/// </summary>
		public event ProcessorStatusHandler ProcessorStatus;


		#region protected override methods...

		/// <summary>
		/// Overrides that skip the base call also skip the start notification and the null-target
		/// check.
		/// </summary>
		protected virtual bool OnBeforeProcessing(T target, A args) {
			// notify about preprocessing
			OnProcessStatus(this, new ProcessorStatusEventArgs(this._name, "Processing starting..."));

			// can't process a NULL target
			return CheckForNullObject(target);
		}

		/// <summary>
		/// An override returning false makes Process return false and leaves the scope uncompleted,
		/// even though OnProcess succeeded.
		/// </summary>
		protected virtual bool OnAfterProcessing(T target, A args) {
			// notify about post-processing
			OnProcessStatus(this, new ProcessorStatusEventArgs(this._name, "Processing ended..."));

			return true;
		}

		/// <summary>
		/// Called by the constructor, allows the derived classes to perform initializations
		/// </summary>
		protected virtual void OnSetup() {
		}

		/// <summary>
		/// Wrapping gives callers one exception type naming the processor, with the original kept
		/// as InnerException.
		/// </summary>
		private void setup() {
			try {
				this.OnSetup();
			}
			catch ( Exception ex ) {
				throw new ProcessorException(string.Format(RalmeNex.GlobalResources.Processor.ERR_SETUP_FAILED, Name), ex);
			}
		}

		/// <summary>
		/// A ProcessorException from here escapes Dispose before _disposed is set.
		/// </summary>
		private void teardown() {
			try {
				this.OnTeardown();
			}
			catch ( Exception ex ) {
				throw new ProcessorException(string.Format(RalmeNex.GlobalResources.Processor.ERR_TEARDOWN_FAILED, Name), ex);
			}
		}

		/// <summary>
		/// Called on disposal, allows the derived classes to release any resources
		/// </summary>
		protected virtual void OnTeardown() {
		}

		/// <summary>
		/// Each subscriber is invoked separately so one that throws cannot stop the rest; the
		/// throwing handler is unsubscribed and misses later notifications.
		/// </summary>
		protected void OnProcessStatus(object sender, ProcessorStatusEventArgs status) {
			Log.DebugFormat(RalmeNex.GlobalResources.Processor.LOG_PROCESSSTATUS_FORMAT, status.Name, status.Status);
			if ( ProcessorStatus != null ) {
				ProcessorStatusHandler pStatus = null;
				foreach ( Delegate d in ProcessorStatus.GetInvocationList() ) {
					try {
						pStatus = (ProcessorStatusHandler)d;
						pStatus(sender, status);
					}
					catch ( Exception ex ) {
						Log.ErrorFormat("OnPocessStatus could not raise event. Removing endpoint from list. ", ex);
						ProcessorStatus -= pStatus;
					}
				}
			}
		}

		protected ILog Log {
			get {
				if ( _Log == null ) {
					// Created on first use and named after the runtime type, so each derived
					// processor logs under its own name.
					this._Log = LogManager.GetLogger(this.GetType().FullName);
				}
				return this._Log;
			}
		}

		public override string ToString() {
			// Throws once disposed; Process also calls this when logging a failed OnProcess.
			if ( this._disposed )
				throw new ObjectDisposedException(GetType().FullName);

			StringBuilder sb = new StringBuilder();

			// Each failure goes on its own line as "name: reason"; with no failures only the name
			// is returned.
			if ( this.FailureReasons.Count > 0 ) {
				foreach ( ProcessorFailureReason fr in this.FailureReasons ) {
					sb.AppendLine(string.Format("{0}: {1}", fr.ProcessorName, fr.Reason));
				}
			}
			else {
				sb.Append(this._name);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Indents the name by level spaces, e.g. level 3 puts three spaces before it; a negative
		/// level makes the string constructor throw.
		/// </summary>
		public virtual string ToString(int level) {
			return string.Format("{0}{1}", new string(' ', level), Name);
		}

		#endregion

		#region private methods...

		private bool CheckForNullObject(T target) {
			// can't process a NULL target
			if ( target == null ) {
				// The message names typeof(T), and the false result makes Process return before
				// OnProcess runs.
				this._failureReasons.Add(new ProcessorFailureReason(this._name, string.Format(RalmeNex.GlobalResources.Processor.ERR_SUPPLIED_OBJECT_NULL, typeof(T).ToString())));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Releases the processor, running the teardown once
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			// Teardown runs only on the first call; if it throws, _disposed stays false, so a
			// later Dispose or the finalizer tries again.
			if ( !_disposed ) {
				teardown();
				if ( disposing ) {
					GC.SuppressFinalize(this);
				}
			}
			// From here on Process and ToString throw ObjectDisposedException.
			_disposed = true;
		}

		public void Dispose() {
			Dispose(true);
		}

		#endregion
	}

	#endregion

	#region class ProcessorException

	[Serializable]
	public class ProcessorException : Exception {
		public ProcessorException() { }
		public ProcessorException(string message) : base(message) { }
		public ProcessorException(string message, Exception innerException) : base(message, innerException) { }
		/// <summary>
		/// Supports the deserialization that the Serializable attribute allows.
		/// </summary>
		protected ProcessorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
	#endregion
}
