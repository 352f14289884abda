using System;

namespace RalmeNex.Administration
{
    /// <summary>
    /// Marks a class as an administrative action; ActionDescriptor copies these values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionAttribute : Attribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ServerOnly { get; set; }
        public int MenuPriority { get; set; }
    }
}
