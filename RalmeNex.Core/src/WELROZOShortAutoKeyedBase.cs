/*
 * Base for persisted objects keyed by a short database ID, kept in the inherited attribute
 * collection under KeyColumn, where -1 marks an unsaved object. Key, hashing, equality, ordering
 * and ID matching all read the ID property, which writes -1 back if the stored value is null.
 */
using System;

namespace RalmeNex
{
	[Serializable]
	public abstract class WELROZOShortAutoKeyedBase : WELROZOClassBase
	{
		public const short DEFAULT_ID = -1;

		protected WELROZOShortAutoKeyedBase()
			: base()
		{
			init();
		}

		protected WELROZOShortAutoKeyedBase(Configuration.SystemModeConfigurationElement mode)
			: this()
		{
			this.Mode = mode;
		}

		/// <summary>
		/// Returns the current object level database ID.
		/// </summary>
		public short ID { get { if (this._attributes[KeyColumn].Value == null) this._attributes[KeyColumn].Value = DEFAULT_ID; return Convert.ToInt16(this._attributes[KeyColumn].Value); } }

		public override string Key { get { return this.ID.ToString(); } }

		#region Support/Helper methods

		private void init()
		{
			this._attributes.Add(KeyColumn, DEFAULT_ID);
		}

		#endregion

		/// <summary>
		/// The hash follows ID, so it changes once a real ID is assigned.
		/// </summary>
		public override int GetHashCode()
		{
			return ID.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			else if (this.GetType() == obj.GetType())
			{
				WELROZOShortAutoKeyedBase srcAK = obj as WELROZOShortAutoKeyedBase;
				// Two unsaved objects both have ID -1, so they are compared with == instead of by
				// ID.
				if (this.ID == -1 && srcAK.ID == -1)
				{
					return (this == srcAK);
				}
				else
				{
					return this.ID.Equals(srcAK.ID);
				}
			}
			else
			{
				return false;
			}
		}

		protected override int OnCompareTo(object obj)
		{
			WELROZOShortAutoKeyedBase other = obj as WELROZOShortAutoKeyedBase;
			if (other == null) throw new ArgumentException(String.Format(GlobalResources.CommonErrors.ERR_INCOMPARABLETYPE, obj.GetType(), this.GetType()));
			return this.ID.CompareTo(other.ID);
		}

		public override bool IsIdMatch(object id)
		{
			if (id is short || id is int || id is long)
			{
				// Convert.ToInt16 throws OverflowException for an int or long outside the short
				// range, such as 40000.
				return isIdMatch(Convert.ToInt16(id));
			}
			return false;
		}

		private bool isIdMatch(short id)
		{
			// A new object also matches any non-positive id, so 0 matches it; otherwise only its
			// own ID does.
			bool isMatch = this.IsNew && !(id > 0);
			isMatch |= this.ID == id;
			return isMatch;
		}
	}
}
