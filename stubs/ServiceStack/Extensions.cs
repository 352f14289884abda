// Stand-in for ServiceStack v3 (written from this repository's callers):
// ServiceStack.WebHost.Endpoints.Extensions.
using System.IO;
using ServiceStack.ServiceHost;

namespace ServiceStack.WebHost.Endpoints.Extensions
{
    public static class HttpResponseExtensions
    {
        /// <summary>Writes the file's bytes to the response body.</summary>
        public static void WriteFile(this IHttpResponse httpRes, string filePath)
        {
            using (FileStream file = File.OpenRead(filePath))
            {
                file.CopyTo(httpRes.OutputStream);
            }
        }
    }
}
