/*
 * Event signature that passes the target and PropertyValidationEventArgs.
 */
namespace RalmeNex.Validation
{
    public delegate void PropertyValidationCompleteHandler(object target, PropertyValidationEventArgs args);
}
