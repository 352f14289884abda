/*
 * Serves HTTP file transfer against one root folder named by the jaguar.fileserver.rootdir
 * appSetting: downloading a file, listing a folder, and storing an uploaded file. Each handler
 * times itself, URL-decodes the client's path and resolves it through ResolvePathUnderRoot, and
 * turns any exception into the response's ProcessStatus instead of letting it escape. Every
 * handler records the elapsed time on that status on both the success and the failure path.
 */
using RalmeNex.Transfer.FileServer.Dto;
using RalmeNex.Web.Services.Common;
using log4net;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Class to provide service(s) for HTTP-based file transfer.
    /// </summary>
    [PrincipalDemand]
    public class HttpFileTransferService: SecuredService
    {
        private static ILog _log = LogManager.GetLogger(typeof(HttpFileTransferService));

        /// <summary>
        /// The appSettings key naming the root folder; all three handlers stop with an error if it
        /// does not name an existing directory.
        /// </summary>
        public const string FileServerPathSetting = "jaguar.fileserver.rootdir";

        /// <summary>
        /// Download a file from the server
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns></returns>
        public object Any(DownloadFile request)
        {
            var s = new Stopwatch();
            s.Start();

            var r = new DownloadFileResponse(request.Id);
            try
            {
                var fileServerPath = ConfigurationManager.AppSettings[FileServerPathSetting];
                // A missing setting yields null, and Directory.Exists(null) returns false, so an
                // unset key is reported through this same exception.
                if (!Directory.Exists(fileServerPath)) throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; check your [{1}] setting.", fileServerPath, FileServerPathSetting));

                // Client names arrive URL-encoded; for example "reports%2Fa.csv" becomes
                // "reports/a.csv", a path relative to the root.
                var fileName = WebUtility.UrlDecode(request.FileName);
                var filePath = ResolvePathUnderRoot(fileServerPath, fileName);
                // Reads the whole file into memory; DownloadFileResponse.WriteTo later copies
                // these bytes to the HTTP response.
                var ms = new MemoryStream(File.ReadAllBytes(filePath));
                if (_log.IsDebugEnabled) _log.DebugFormat("File Size: {0}", ms.Length);
                
                r.SetFileStream(ms);
                // Only the leaf name goes into the Content-Disposition header, so "reports/a.csv"
                // is offered as "a.csv".
                fileName = Path.GetFileName(filePath);
                r.SetOptions(fileName);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // When the failure comes before SetFileStream, the response has no stream and no
                // options, so WriteTo writes nothing and the Options logging below is skipped.
                r.ProcessStatus = new ProcessStatus(ex);
            }

            s.Stop();
            r.ProcessStatus.Duration = s.Elapsed.ToString();

            _log.DebugFormat("Response {0}", r.ToString());
            if (r.Options != null)
            {
                _log.DebugFormat("Option1: {0}", r.Options["Content-Type"]);
                _log.DebugFormat("Option2: {0}", r.Options["Content-Disposition"]);
            }

            return r;
        }

        /// <summary>
        /// Get a list of files in the appropriate directory.
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns></returns>
        public object Any(GetFileList request)
        {
            var s = new Stopwatch();
            s.Start();

            var r = new GetFileListResponse(request.Id);
            // The lists are created before the try, so a failed request still returns empty lists
            // rather than null.
            r.Files = new System.Collections.Generic.List<FileMetadata>();
            r.Directories = new System.Collections.Generic.List<string>();
            
            try
            {
                var path = string.Empty;
                var fileServerPath = ConfigurationManager.AppSettings[FileServerPathSetting];
                if (!Directory.Exists(fileServerPath)) throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; check your [{1}] setting.", fileServerPath, FileServerPathSetting));

                var subDir = WebUtility.UrlDecode(request.Subdirectory);
                // An empty or missing subdirectory resolves to the root folder itself.
                path = ResolvePathUnderRoot(fileServerPath, subDir);
                _log.DebugFormat("Path: {0}", path);
                
                var di = new DirectoryInfo(path);
                if (di.Exists)
                {
                    foreach(var sub in di.GetDirectories())
                    {
                        r.Directories.Add(sub.Name);
                    }
                    // Files are listed newest first by creation time.
                    foreach (var f in di.GetFiles().OrderByDescending(p => p.CreationTime).ToArray())
                    {
                        // Files with exactly the ".READY" extension are left out; the comparison
                        // is case-sensitive, so ".ready" files are still listed.
                        if (f.Extension != ".READY")
                        {
                            var fm = new FileMetadata(f);
                            // Checksums are computed only when the request asks for them.
                            if (request.IncludeChecksums) fm.Checksum = FileMetadata.DetermineChecksum(f);                        

                            r.Files.Add(fm);
                        }
                    }
                }
                else
                {
                    throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]", path));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                r.ProcessStatus = new ProcessStatus(ex);
            }


            s.Stop();
            r.ProcessStatus.Duration = s.Elapsed.ToString();
            
            return r;
        }

        /// <summary>
        /// Handles POST only, following ServiceStack's naming convention; the bytes are taken from
        /// the first file part of the HTTP request.
        /// </summary>
        public object Post(UploadFile request)
        {
            var s = new Stopwatch();
            s.Start();

            var r = new UploadFileResponse(request.Id);
            try
            {
                var fileServerPath = ConfigurationManager.AppSettings[FileServerPathSetting];
                if (!Directory.Exists(fileServerPath)) throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; check your [{1}] setting.", fileServerPath, FileServerPathSetting));

                var fileName = WebUtility.UrlDecode(request.FileName);
                // The file is written at the resolved path, so a name such as "in/a.csv" lands in
                // the "in" subfolder, which File.Create needs to exist already.
                var filePath = ResolvePathUnderRoot(fileServerPath, fileName);
                if (_log.IsDebugEnabled) _log.DebugFormat("File Name: {0}", fileName);
                
                // For NOW don't actually parse the file; just persist it
                var inputStream = this.Request.Files[0].InputStream;
                if (_log.IsDebugEnabled) _log.DebugFormat("File Size: {0}", inputStream.Length);
                // File.Create overwrites any existing file at that path.
                var f = File.Create(filePath);
                // Rewinds so the copy starts at the first byte, whatever position earlier reads
                // left the stream at.
                inputStream.Seek(0, System.IO.SeekOrigin.Begin);
                inputStream.CopyTo(f);
                f.Close();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                r.ProcessStatus = new ProcessStatus(ex);
            }

            s.Stop();
            r.ProcessStatus.Duration = s.Elapsed.ToString();

            return r;
        }

        /// <summary>
        /// Combine a client-supplied relative path with the root folder and make sure
        /// the result stays within that root folder.
        /// </summary>
        private static string ResolvePathUnderRoot(string rootPath, string relativePath)
        {
            // Trailing separators are trimmed so the root has one form; for example "C:\data\" and
            // "C:\data" both become "C:\data".
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Path.Combine returns relativePath alone when it is rooted, and GetFullPath collapses
            // ".." segments, so both kinds of escape show up in fullPath before the check.
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
            var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Passes when the result is the root itself or lies below it. With root "C:\data",
            // "..\x.txt" resolves to "C:\x.txt" and fails, and the separator appended for the
            // prefix test also rejects a sibling such as "C:\data2\x.txt". Case is ignored, as on
            // Windows file systems.
            if (!string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Each handler's catch turns this exception into the response status like any
                // other failure.
                throw new UnauthorizedAccessException(string.Format("Path is outside the [{0}] directory: [{1}]", FileServerPathSetting, relativePath));
            }
            return fullPath;
        }
    }

    /// <summary>
    /// CLASS ONLY USED TO HOLD OTHER NAMESPACE-LEVEL STUFF, SINCE C# DOESN'T ALLOW FOR STANDING FUNCTIONS
    /// </summary>
    class NamespaceDoc { }
}
