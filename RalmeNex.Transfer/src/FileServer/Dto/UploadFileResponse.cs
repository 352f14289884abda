/*
 * Response returned for an upload, carrying only the base response fields.
 */
namespace RalmeNex.Transfer.FileServer.Dto
{
    public class UploadFileResponse : RalmeNex.Web.Services.Common.Response
    {
        public UploadFileResponse(string requestID) : base(requestID) { }
    }
}
