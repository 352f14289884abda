using System;
using System.Text;
using System.Collections.Generic;


namespace RalmeNex.Licensing
{
	/// <summary>
	/// A serializable snapshot of a Key that copies identity, creation date, feature list and key
	/// class details. It lets a description travel without the Key object itself.
	/// </summary>
	[Serializable] public class KeyDescriptor
	{
		public KeyDescriptor(Key key)
		{
			this._id = key.Id;
			this._nodeIdentifier = key.NodeIdentifier;
			this._contextIdentifier = key.ContextIdentifier;
			this._creationDate = key.CreationDate;
			// The feature list is copied from the Key's own copy, so later changes to the key's
			// features do not show up here. The LicensedFeature objects themselves are the same
			// instances.
			this._features = new List<LicensedFeature>(key.Features);
			this._keyClass = key.GetType().FullName;
			// The assembly location is captured when the descriptor is built, so ToString still
			// reports it after the descriptor has been serialized elsewhere.
			this._keyFile = key.GetType().Assembly.Location;
		}
		/// <summary>Gets the ID of the Key</summary>
		public Guid Id { get { return this._id; } }

		/// <summary>Gets the context identifier for the Key</summary>
		public string ContextIdentifier { get { return this._contextIdentifier; } }

		/// <summary>Gets the node identifier for the Key</summary>
		public string NodeIdentifier { get { return this._nodeIdentifier; } }

		/// <summary>A list of the features licensed by this Key</summary>
		public LicensedFeature[] Features
		{
			get 
			{
				if (this._features == null) this._features = new List<LicensedFeature>();
				return this._features.ToArray();
			}
		}
		/// <summary>Gets the date on which the Key was created</summary>
		public DateTime CreationDate { get { return this._creationDate; } }

		/// <summary>Gets the display name for the Key</summary>
		public string DisplayName
		{
			get { return string.Format("{0}.{1} ({2})", this._contextIdentifier, this._nodeIdentifier, this._id); }
		}
		/// <summary>Returns a string representation of the Key, detailing its properties and available features</summary>
		/// <returns>A string containing details of the Key</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("ID: {0}{1}", this._id.ToString(), Environment.NewLine);
			// This throws if the key was built with a null context ID. The same holds for the node
			// ID on the next line.
			sb.AppendFormat("Context ID: {0}{1}", this._contextIdentifier.ToString(), Environment.NewLine);
			sb.AppendFormat("Node ID: {0}{1}", this._nodeIdentifier.ToString(), Environment.NewLine);
			sb.AppendFormat("Key Class Name: {0}{1}", this._keyClass, Environment.NewLine);
			sb.AppendFormat("Key File Name: {0}{1}", this._keyFile, Environment.NewLine);
			sb.AppendLine("Features:");
			foreach(LicensedFeature f in this.Features){
				sb.AppendFormat("\t{0}{1}", f.ToString(), Environment.NewLine);
			}
			return sb.ToString();
		}
		private Guid _id = Guid.Empty;
		private string _nodeIdentifier = null;
		private string _contextIdentifier = null;
		private DateTime _creationDate = DateTime.MinValue;
		private string _keyClass = null;
		private string _keyFile = null;
		private List<LicensedFeature> _features = null;	// shown in description, never used for actual verification (only used for diagnostic purposes)
	}
}
