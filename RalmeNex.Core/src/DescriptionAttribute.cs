/*
 * Gives a class a description that is looked up once, when the attribute is constructed, from a
 * resource type by key. A null type, or a key that is empty or only whitespace, throws
 * ArgumentNullException before any lookup.
 */
using System;

namespace RalmeNex
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class DescriptionAttribute : Attribute
	{
		public DescriptionAttribute(Type resourceType, string descriptionKey)
		{
			if(resourceType == null)
			{
				throw new ArgumentNullException("resourceType");
			}
			else if(string.IsNullOrEmpty(descriptionKey) || string.IsNullOrEmpty(descriptionKey.Trim()))
			{
				throw new ArgumentNullException("descriptionKey");
			}
			this.Description = Utilities.GetResourceValue(resourceType, descriptionKey);
		}

		public string Description { get; private set; }
	}
}
