/*
 * Exposes validity, the broken rules, summary and detail reason text, and a flag for suppressing
 * validation.
 */
namespace RalmeNex.Validation
{
    public interface IValidatable
    {
        bool IsValid { get; }
        ReadOnlyValidationRules BrokenRules { get; }
        string InvalidReasonsSummary { get; }
        string InvalidReasonsDetail { get; }
        bool SuppressValidation { get; }
    }
}
