using ServiceStack.ServiceHost;
using System.IO;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Request object for uploading a file to the server.
    /// </summary>
    [Route(path: "/uploadfile", verbs: "POST,GET")]
    public class UploadFile : RalmeNex.Web.Services.Common.Request, IReturn<UploadFileResponse>
    {
        /// <summary>
        /// Name of the file being uploaded.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The service reads the upload from the request's first posted file, not from this
        /// property.
        /// </summary>
        public Stream File { get; set; }

    }
}
