namespace RalmeNex.Administration
{
    /// <summary>
    /// Describes one input of an administrative action, as an ActionInputAttribute declares it.
    /// </summary>
    public class ActionInputDescriptor
    {
    }
}
