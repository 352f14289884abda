/*
 * Analysis response that splits IIqaResult arrays into front image, rear image and usability
 * tests.
 */
namespace RalmeNex.Imaging
{
    public interface IIqaResultSet : IAnalysisResponse
    {
        IIqaResult[] FrontImageTestResults
        {
            get;
        }

        IIqaResult[] RearImageTestResults
        {
            get;
        }

        IIqaResult[] UsabilityTestResults
        {
            get;
        }
    }
}
