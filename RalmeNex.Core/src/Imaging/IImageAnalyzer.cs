/*
 * Turns an AnalysisRequest into an AnalysisResponse, either synchronously or as a Task.
 * Implementations are disposable.
 */
using System;
using System.Threading.Tasks;

namespace RalmeNex.Imaging
{
    public interface IImageAnalyzer : IDisposable
    {
        AnalysisResponse AnalyzeImage(AnalysisRequest request);
        Task<AnalysisResponse> AnalyzeImageAsync(AnalysisRequest request);
    }
}
