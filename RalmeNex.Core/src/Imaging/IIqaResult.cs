/*
 * One named image quality test with an integer value and its interpretation text.
 */
namespace RalmeNex.Imaging
{
    public interface IIqaResult
    {
        string TestName { get; }
        int Value { get; }
        string Interpretation { get; }
    }
}
