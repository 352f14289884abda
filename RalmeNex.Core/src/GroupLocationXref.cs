/*
 * Pairs a group name with a location ID, both checked once in the constructor and read-only
 * afterwards.
 */
using System;

namespace RalmeNex
{
	public class GroupLocationXRef
	{
		private string _groupName = null;
		private int _locationID = -1;

		public GroupLocationXRef(string groupname, int locationid)
		{
			if (Utilities.IsNullOrEmpty(groupname))
			{
				throw new ArgumentNullException("groupname");
			}
			// Zero and negative IDs are rejected, so every instance holds a location ID of at
			// least 1.
			if (locationid < 1)
			{
				throw new ArgumentOutOfRangeException(
					String.Format(
						Resources.ERR_ARG_OUT_OF_RANGE,
						"locationID", ">", "0"));
			}
			_groupName = groupname;
			_locationID = locationid;
		}

		public string GroupName { get { return this._groupName; } }
		public int LocationID { get { return this._locationID; } }
	}
}
