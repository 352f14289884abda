namespace RalmeNex.Messaging
{
    /// <summary>
    /// Marks a message handler that originates application messages.
    /// </summary>
    public interface IApplicationMessageSource
    {
    }
}
