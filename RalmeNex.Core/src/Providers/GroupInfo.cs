/*
 * Models a named group flagged as global or local, whose cross-reference string is the name with a
 * fixed marker appended when the group is global. Static helpers turn collections into name or
 * cross-reference arrays, and FromXRef parses a cross-reference back into a group. Equality and
 * hashing both use XRef, so name plus flag identify a group, while sorting orders by description.
 */
using System;
using System.Collections.Generic;
using System.Resources;


namespace RalmeNex.Providers
{
	[Serializable]
	public class GroupInfo : IComparable<GroupInfo>, IEquatable<GroupInfo>
	{
		#region -    Private Member Variables    -

		private string _name;
		private string _description;
		private bool _isglobal;
		private const string _globalConst = "*+*";

		#endregion

		#region -    Constructors    -

		public GroupInfo(string name, string description, bool global)
		{
			// Both null and empty names are rejected; description may be null.
			if (string.IsNullOrEmpty(name))
				throw (new ArgumentNullException("name"));

			_name = name;
			_description = description;
			_isglobal = global;
		}

		#endregion


		public string Name
		{
			get { return _name; }
		}

		public bool IsGlobal
		{
			get { return _isglobal; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		public string XRef
		{
			// For example, a global group named Ops gives "Ops*+*", and a local one gives "Ops".
			get { return string.Format("{0}{1}", _name, (_isglobal ? _globalConst : string.Empty)); }
		}


		#region -    Static Helpers    -

		public static string[] GetGroupNames(IEnumerable<GroupInfo> collection)
		{
			List<GroupInfo> l = new List<GroupInfo>(collection);
			string[] s = new string[l.Count];
			for (int i = 0; i < l.Count; i++)
				s[i] = l[i].Name;
			return s;
		}

		public static string[] GetGroupXRefs(IEnumerable<GroupInfo> collection)
		{
			List<GroupInfo> l = new List<GroupInfo>(collection);
			string[] s = new string[l.Count];
			for (int i = 0; i < l.Count; i++)
				s[i] = l[i].XRef;
			return s;
		}

		public static GroupInfo FromXRef(string xref)
		{
			// "Ops*+*" yields global Ops with a null description; a bare marker leaves an empty
			// name, so the constructor throws.
			if (xref.EndsWith(_globalConst))
				return new GroupInfo(xref.Substring(0, xref.Length - _globalConst.Length), null, true);
			else
				return new GroupInfo(xref, null, false);
		}

		public static string GlobalConstant
		{
			get { return _globalConst; }
		}

		#endregion


		#region -    Interface Implementation    -

		#region -    IEquatable<GroupInfo> Members    -

		public bool Equals(GroupInfo other)
		{
			if (other == null) return false;

			// Description is ignored, so groups differing only in description compare equal.
			return XRef.Equals(other.XRef);
		}

		#endregion

		public override int GetHashCode()
		{
			return XRef.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			GroupInfo oinstance = obj as GroupInfo;
			if (oinstance != null)
				return Equals(oinstance);
			else
				return false;
		}

		public override string ToString()
		{
			return string.Format("{0} - {1}", _name, (_isglobal ? "Global" : "Local"));
		}

		#region -    IComparable Members    -

		public int CompareTo(GroupInfo other)
		{
			// Orders by description, not by name.
			return string.Compare(Description, other.Description);
		}

		#endregion

		#endregion
	}
}
