using System;
using System.Collections;
using System.Collections.Generic;
using RalmeNex.GlobalResources;

namespace RalmeNex
{
	public static partial class Utilities
	{
		/// <summary>
		/// Custom comparer for WELROZOAttribute types.
		/// </summary>
		public class WELROZOAttributeComparer<T> : IComparer, IComparer<T> where T : IJSDClass
		{
			#region Member Variables

			private List<SortAttribute> _sortAttributes;

			#endregion

			#region Constructors
			/// <summary>
			/// Initializes a new instance of the <see cref="WELROZOAttributeComparer"/> class.
			/// </summary>
			public WELROZOAttributeComparer()
			{
				_sortAttributes = new List<SortAttribute>();
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="WELROZOAttributeComparer"/> class.
			/// </summary>
			/// <param name="sortAttributes">The sort attributes.</param>
			public WELROZOAttributeComparer(List<SortAttribute> sortAttributes)
			{
				_sortAttributes = sortAttributes;
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="WELROZOAttributeComparer"/> class.
			/// </summary>
			/// <param name="attributeName">Name of the attribute.</param>
			/// <param name="sortDirection">The sort direction.</param>
			public WELROZOAttributeComparer(string attributeName, SortDirection sortDirection)
			{
				_sortAttributes = new List<SortAttribute>();
				_sortAttributes.Add(new SortAttribute(attributeName, sortDirection));
			}
			#endregion

			#region Properties
			/// <summary>
			/// Gets the sort attributes.
			/// </summary>
			/// <value>The sort attributes.</value>
			public List<SortAttribute> SortAttributes
			{
				get { return _sortAttributes; }
			}

			#endregion

			#region Adding Sort Attributes

			/// <summary>
			/// Adds the specified attribute name.
			/// </summary>
			/// <param name="attributeName">Name of the attribute.</param>
			/// <param name="sortDirection">The sort direction.</param>
			public void Add(string attributeName, SortDirection sortDirection)
			{
				Add(new SortAttribute(attributeName, sortDirection));
			}

			/// <summary>
			/// Adds the specified sort attribute.
			/// </summary>
			/// <param name="sortAttribute">The sort attribute.</param>
			public void Add(SortAttribute sortAttribute)
			{
				_sortAttributes.Add(sortAttribute);
			}
			#endregion

			/// <summary>
			/// Compares the specified x.
			/// </summary>
			/// <param name="x">The x.</param>
			/// <param name="y">The y.</param>
			/// <returns></returns>
			/// <remarks>
			/// Top-level, non-strongly typed.
			/// </remarks>
			public int Compare(object x, object y)
			{
				IJSDClass welrozoClass1 = null;
				IJSDClass welrozoClass2 = null;

				if (x == null || y == null)
				{
					// Null sorts before any non-null value. A non-null side that is not an
					// IJSDClass throws.
					if (x == null && y == null) { return 0; }
					if (x == null && y != null)
					{
						welrozoClass2 = y as IJSDClass;
						if (welrozoClass2 == null)
						{
							throw new ArgumentException(Resources.ERR_NOT_IJSDCLASS);
						}
						return -1;
					}
					if (x != null && y == null)
					{
						welrozoClass1 = x as IJSDClass;
						if (welrozoClass1 == null)
						{
							throw new ArgumentException(Resources.ERR_NOT_IJSDCLASS);
						}
						return 1;
					}
				}
				else
				{
					// When both are non-null and either one is not an IJSDClass, as gives null and
					// the cast to T below lets Compare(T, T) treat it as null rather than
					// throwing.
					welrozoClass1 = x as IJSDClass;
					welrozoClass2 = y as IJSDClass;
				}

				return Compare((T)welrozoClass1, (T)welrozoClass2);
			}

			/// <summary>
			/// Compares two strongly typed instances by the configured sort attributes.
			/// </summary>
			/// <param name="x">The first instance.</param>
			/// <param name="y">The second instance.</param>
			/// <returns></returns>
			public int Compare(T x, T y)
			{
				if (x == null || y == null)
				{
					if (x == null && y == null) { return 0; }
					if (x == null && y != null) { return -1; }
					if (x != null && y == null) { return 1; }
				}

				if (this.SortAttributes.Count == 0)
				{
					return 0;
				}
				else
					return this.OnCheckSort(0, x, y);
			}

			/// <summary>
			/// Called when [check sort].
			/// </summary>
			/// <param name="SortLevel">The sort level.</param>
			/// <param name="welrozoClass1">The WELROZO class1.</param>
			/// <param name="welrozoClass2">The WELROZO class2.</param>
			/// <returns></returns>
			protected virtual int OnCheckSort(int SortLevel, IJSDClass welrozoClass1, IJSDClass welrozoClass2)
			{
				int retVal = 0;
				// Recursion ends after the last sort attribute, giving 0 when every level ties.
				if (!(this.SortAttributes.Count - 1 < SortLevel))
				{
					WELROZOAttributeState welrozoAttr1State = welrozoClass1.GetAttributes().GetElement(this.SortAttributes[SortLevel].SortAttributeName, StringComparison.InvariantCultureIgnoreCase);
					WELROZOAttributeState welrozoAttr2State = welrozoClass2.GetAttributes().GetElement(this.SortAttributes[SortLevel].SortAttributeName, StringComparison.InvariantCultureIgnoreCase);
					// If either object lacks the attribute, this level counts as equal and the
					// next attribute decides.
					if (welrozoAttr1State != null && welrozoAttr2State != null)
					{
						if (this.SortAttributes[SortLevel].SortDirection == SortDirection.Ascending)
						{
							retVal = welrozoAttr1State.CompareTo(welrozoAttr2State);
						}
						else
						{
							// Descending order swaps the operands instead of negating the result.
							retVal = welrozoAttr2State.CompareTo(welrozoAttr1State);
						}
					}
					if (retVal == 0)
					{
						retVal = this.OnCheckSort(SortLevel + 1, welrozoClass1, welrozoClass2);
					}
				}
				return retVal;
			}

		}
	}
}
