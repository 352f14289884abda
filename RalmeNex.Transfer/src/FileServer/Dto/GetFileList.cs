using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Request object for getting a list of files waiting to be picked up.
    /// </summary>
    [Route(path: "/getfilelist", verbs: "POST,GET")]
    public class GetFileList : RalmeNex.Web.Services.Common.Request, IReturn<GetFileListResponse>
    {
        /// <summary>
        /// Name of the subdirectory on the server (if any).
        /// </summary>
        public string Subdirectory { get; set; }

        /// <summary>
        /// When true, each listed file also carries a checksum, which costs a read of every file.
        /// </summary>
        public bool IncludeChecksums { get; set; }

    } // end class GetFileList

} // end namespace
