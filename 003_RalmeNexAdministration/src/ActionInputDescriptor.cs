namespace RalmeNex.Administration
{
    /// <summary>
    /// Describes one input of an administrative action, as an ActionInputAttribute declares it.
    /// </summary>
    public class ActionInputDescriptor
    {
        public ActionInputDescriptor()
        {
        }

        public ActionInputDescriptor(ActionInputAttribute attr)
        {
            Name = attr.Name;
            Description = attr.Description;
            Required = attr.Required;
            DefaultValue = attr.DefaultValue;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public string DefaultValue { get; set; }
    }
}
