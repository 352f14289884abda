using ServiceStack.Service;
using ServiceStack.ServiceHost;
using System.Collections.Generic;
using System.IO;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Download a file from the server.  Returns NOW only the bytes of
    /// the file to download.  Later, may support returning other formats
    /// such as Base64 (decode before saving).
    /// </summary>
    public class DownloadFileResponse : RalmeNex.Web.Services.Common.Response, IHasOptions, IStreamWriter
    {
        /// <summary>
        /// Stays null until SetFileStream is called. WriteTo then sends no body.
        /// </summary>
        private System.IO.MemoryStream _responseStream = null;

        /// <summary>
        /// Null until SetOptions or the three-argument constructor sets the headers.
        /// </summary>
        public IDictionary<string, string> Options { get; private set; }

        /// <summary>
        /// Start with the request ID, since that's baked into the REST API.
        /// </summary>
        /// <param name="requestId"></param>
        public DownloadFileResponse(string requestId):base(requestId)
        { }

        public DownloadFileResponse(string requestId, MemoryStream responseStream, string fileName) : base(requestId)
        {
            _responseStream = responseStream;
            Options = new Dictionary<string, string>
            {
                {"Content-Type", "application/octet-stream" },
                { "Content-Disposition", "attachment; filename=\"" + fileName + "\";" }
            };
        }

        /// <summary>
        /// Writes the buffered bytes, then flushes and disposes the stream it was given. Nothing
        /// can be written to that stream afterwards.
        /// </summary>
        public void WriteTo(Stream responseStream)
        {
            if (_responseStream == null) return;
            _responseStream.WriteTo(responseStream);
            responseStream.Flush();
            responseStream.Dispose();
        }

        /// <summary>
        /// The file name is placed inside quotes without escaping.
        /// </summary>
        public void SetOptions(string fileName)
        {
            Options = new Dictionary<string, string>
            {
                {"Content-Type", "application/octet-stream" },
                { "Content-Disposition", "attachment; filename=\"" + fileName + "\";" }
            };
        }

        public void SetFileStream(MemoryStream responseStream)
        {
            _responseStream = responseStream;
        }

    } // end class DownloadFileResponse

} // end namespace 
