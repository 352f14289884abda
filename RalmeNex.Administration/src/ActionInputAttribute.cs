/*
 * Declares one named input for a class, and AllowMultiple lets a class carry one attribute per
 * input. Each constructor that takes a name sets every value it isn't given to an empty
 * description, not required, and an empty default value.
 */
using System;

namespace RalmeNex.Administration
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ActionInputAttribute : Attribute
    {
        /// <summary>
        /// This constructor sets nothing, so Name, Description and DefaultValue stay null rather
        /// than empty and Required stays false.
        /// </summary>
        public ActionInputAttribute()
        {
        }

        public ActionInputAttribute(string name)
        {
            Name = name;
            Description = string.Empty;
            Required = false;
            DefaultValue = string.Empty;
        }

        public ActionInputAttribute(string name, string description, bool required)
        {
            Name = name;
            Description = description;
            Required = required;
            DefaultValue = string.Empty;
        }

        public ActionInputAttribute(string name, string description, bool required, string defaultValue)
        {
            Name = name;
            Description = description;
            Required = required;
            DefaultValue = defaultValue;
        }

        #region Properties

        public string Name { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public string DefaultValue { get; set; }

        #endregion
    }
}
