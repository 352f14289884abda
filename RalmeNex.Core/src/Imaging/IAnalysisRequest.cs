/*
 * Image analysis request with a read-only Id, settable Duration and LookupID strings, and a
 * DebugOut call.
 */
namespace RalmeNex.Imaging
{
    public interface IAnalysisRequest
    {
        string Id
        {
            get;
        }

        string Duration
        {
            get;
            set;
        }

        string LookupID
        {
            get;
            set;
        }

        void DebugOut();
    }
}
