using System;
using RalmeNex.Web.Services.Common;
using ServiceStack.ServiceHost;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Defines the data transfer object required by the Zip action.
    /// </summary>
    [Route("/zip", "POST")]
    public class Zip : ReturnableRequest<ZipResponse>
    {
        /// <summary>
        /// Instantiates a new instance of the type and initializes collections.
        /// </summary>
        public Zip()
        {
            // Empty arrays mean a request that omits these lists carries no entries instead of
            // null.
            this.Files = new string[0];
            this.Directories = new string[0];
        }
        /// <summary>
        /// Gets/sets the archive file name on the server to create.
        /// </summary>
        public String FileName { get; set; }
        /// <summary>
        /// Gets/sets the directories to archive.
        /// </summary>
        public String[] Directories { get; set; }
        /// <summary>
        /// Gets/sets the files to archive.
        /// </summary>
        public String[] Files { get; set; }
        /// <summary>
        /// Gets/sets the search pattern to use when matching files to zip.
        /// </summary>
        public String SearchPattern { get; set; }
        /// <summary>
        /// Gets/sets the behavior to use when including files in subdirectories.
        /// </summary>
        public Boolean IncludeSubdirectories { get; set; }

    }
}
