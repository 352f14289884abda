/*
 * Image analysis result tied to its request through RequestId. It carries a bool Status, a
 * StringBuilder StatusReason that can be appended to, and a Results list. Timing is taken as
 * labeled marks, then ProcessingComplete is called, and Duration is kept as a string.
 */
using System.Text;
using System.Collections.Generic;

namespace RalmeNex.Imaging
{
    public interface IAnalysisResponse
    {
        string RequestId
        {
            get;
        }

        bool Status
        {
            get;
            set;
        }

        StringBuilder StatusReason
        {
            get;
            set;
        }

        List<AnalysisResult> Results
        {
            get;
        }

        string Duration
        {
            get;
            set;
        }

        void ProcessingComplete();
        void DebugOut();
        void AddTimingMark(string label);
    }
}
