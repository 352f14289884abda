/*
 * Rule delegate that receives a target and ValidationArgs and returns a bool.
 */
namespace RalmeNex.Validation
{
    public delegate bool ValidationHandler (object target, ValidationArgs args);
}
