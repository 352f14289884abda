#region Imports

using System;

#endregion

namespace RalmeNex
{
    /// <summary>
    /// AllowMultiple lets one class carry several of these attributes, each pairing a type with a
    /// category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependencyTypeAttribute : Attribute
    {
        /// <summary>
        /// Chains to the two-argument constructor with DependencyReason.Standard as the category.
        /// </summary>
        public DependencyTypeAttribute(Type supportedType) : this(supportedType, DependencyReason.Standard) {}

        public DependencyTypeAttribute(Type supportedType, DependencyReason category)
        {
            // Stored without a null check.
            Type = supportedType;
            Category = category;
        }

        public Type Type { get; set; }
        public DependencyReason Category { get; set; }
    }
}
