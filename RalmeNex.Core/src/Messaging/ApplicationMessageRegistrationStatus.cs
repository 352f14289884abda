namespace RalmeNex.Messaging
{
	using System;
	using System.Collections.Generic;
	using RalmeNex.Logic;

	/// <summary>
	/// Provides Application Message Registration Status
	/// details.
	/// </summary>
	[Serializable()]
	public class ApplicationMessageRegistrationStatii 
	{
		#region Constructors
		
		/// <summary>
		/// Constructs the results of an Application Message Registration
		/// configuration check based on the types of messages supplied.
		/// </summary>
		/// <param name="types">The Application Message types this request
		/// checked for.
		/// </param>
		/// <param name="callbackUrl">The callback URL for finalizing the request.</param>
		public ApplicationMessageRegistrationStatii(IEnumerable<Type> types, string callbackUrl)
		{
			// OverallResponse starts false whatever the per-type entries say. It is not computed
			// from Statii, so the caller must set it once the checks are done.
			this.OverallResponse = (WhyBool)false;
			this._callbackUrl = callbackUrl;

			// A null types sequence throws here. An empty one leaves Statii empty, and a type
			// listed twice gets two separate entries.
			foreach(Type t in types)
			{
				// Entries keep the order in which the types were enumerated.
				this._statii.Add( new ApplicationMessageRegistrationStatus( t ) );
			}
		}

		#endregion

		#region Public API

		/// <summary>
		/// Gets the overall result of this request.
		/// </summary>
		public WhyBool OverallResponse { get; set; }

		/// <summary>
		/// Gets the collection of configurations that were checked and 
		/// their true state.
		/// </summary>
		public List<ApplicationMessageRegistrationStatus> Statii { get{ return this._statii; } }

		/// <summary>
		/// Gets the callback URL the client should invoke to request the
		/// finalization of this configuration request.
		/// </summary>
		public string CallbackUrl { get{ return this._callbackUrl; } }

		#endregion

		#region Member Variables

		/// <summary>
		/// Statii returns this same list rather than a copy, so callers add, remove or update
		/// entries in place.
		/// </summary>
		private List<ApplicationMessageRegistrationStatus> _statii = new List<ApplicationMessageRegistrationStatus>();
		private string _callbackUrl = string.Empty;

		#endregion
	}

	/// <summary>
	/// Provides Application Message Registration Status
	/// details
	/// </summary>
	[Serializable()]
	public class ApplicationMessageRegistrationStatus
	{
		#region Constructors

		/// <summary>
		/// Constructs the result of a specific Application Message
		/// type configuration check.
		/// </summary>
		/// <param name="t">The type of message registered.</param>
		public ApplicationMessageRegistrationStatus( Type t )
		{
			// Each entry starts as true, the opposite of the overall default, so a failed check
			// has to overwrite it.
			this.Status = (WhyBool)true;
			this.Type = t;
		}

		#endregion

		#region Public API

		/// <summary>
		/// Gets the status of the configuration check for the 
		/// supplied message type.
		/// </summary>
		public WhyBool Status { get; set; }

		/// <summary>
		/// Gets the message type that was checked.
		/// </summary>
		public Type Type { get; set; }

		#endregion
	}
}
