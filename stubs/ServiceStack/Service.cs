// Stand-in for ServiceStack v3 (written from this repository's callers): ServiceStack.Service.
using System.IO;

namespace ServiceStack.Service
{
    /// <summary>A response that writes its own body; the host hands it the response stream.</summary>
    public interface IStreamWriter
    {
        void WriteTo(Stream responseStream);
    }
}
