/*
 * Describes one action as plain settable data: its id, display text, a server-only flag, a menu
 * priority and a list of input descriptors, copied from an ActionAttribute when one is given.
 */
using System.Collections.Generic;

namespace RalmeNex.Administration
{
    public class ActionDescriptor
    {
        public ActionDescriptor()
        {
            // Inputs starts as an empty list so callers can add to it at once; the attribute
            // constructor chains here and gets the list too.
            Inputs = new List<ActionInputDescriptor>();
        }

        public ActionDescriptor(ActionAttribute attr) : this()
        {
            Id = attr.Id;
            Description = attr.Description;
            Name = attr.Name;
            ServerOnly = attr.ServerOnly;
            MenuPriority = attr.MenuPriority;
        }

        #region Properties
        
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ServerOnly { get; set; }
        public int MenuPriority { get; set; }
        public List<ActionInputDescriptor> Inputs { get; set; }

        #endregion
    }
}
