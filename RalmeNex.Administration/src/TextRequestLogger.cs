/*
 * Request logger that writes one text file per request into the process's current directory. Each
 * file holds the raw request body, a blank line, then the response serialized as JSON. The file is
 * named after the request's CallingContext.Id, or "unknown" when the DTO is not a Request.
 * GetLatestLogs returns an empty list.
 */
using System;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;
using RalmeNex.Rpc;
using System.IO;

namespace RalmeNex.Administration
{
    public class TextRequestLogger : IRequestLogger
    {
        public bool EnableErrorTracking { get; set; }

        public bool EnableRequestBodyTracking { get; set; }

        public bool EnableResponseTracking { get; set; }

        public bool EnableSessionTracking { get; set; }

        public Type[] ExcludeRequestDtoTypes
        {
            get { return new Type[] { }; }
            set { return; }
        }

        public List<RequestLogEntry> GetLatestLogs(int? take)
        {
            return new List<RequestLogEntry>();
        }

        public Type[] HideRequestBodyForRequestDtoTypes
        {
            get { return new Type[] { }; }
            set { return; }
        }

        public void Log(IRequestContext requestContext, object requestDto, object response, TimeSpan elapsed)
        {
            Request request = requestDto as Request;
            string id = "unknown";
            if (request != null)
            {
                id = request.CallingContext.Id;
            }


            var httpReq = requestContext.Get<IHttpRequest>();
            var httpRes = requestContext.Get<IHttpResponse>();

            // File.CreateText overwrites an existing file, so requests that share an id, including
            // every unidentified one, keep only the latest entry.
            using (StreamWriter w = File.CreateText(resolveLogPath(id)))
            {
                // Write to the file:
                w.WriteLine(httpReq.GetRawBody());
                w.WriteLine();

                w.WriteLine(ServiceStack.Text.JsonSerializer.SerializeToString(response));
            }
       }

        public string[] RequiredRoles
        {
            get { return new string[] { }; }
            set { return; }
        }

        /// <summary>
        /// Keeps the file inside the current directory. An id such as ..\x resolves outside it and
        /// falls back to "unknown". Adding the trailing separator stops a sibling such as logs2
        /// from passing the prefix check for a base directory named logs.
        /// </summary>
        private static string resolveLogPath(string id)
        {
            string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, id));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                fullPath = Path.Combine(baseDir, "unknown");
            }
            return fullPath;
        }
    }
}
