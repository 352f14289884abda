using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Request object for downloading a file from the server.
    /// </summary>
    [Route(path: "/downloadfile", verbs: "POST,GET")]
    public class DownloadFile : RalmeNex.Web.Services.Common.Request, IReturn<DownloadFileResponse>
    {
        /// <summary>
        /// Name of the file to be downloaded.
        /// </summary>
        public string FileName { get; set; }

    } // end class DownloadFile

} // end namespace RalmeNex.Transfer.FileServer.Dto
