/*
 * Serves file-system operations to remote clients as ServiceStack endpoints: file metadata,
 * chunked reads and writes, delete, copy, zip and unzip, directory clearing, creation and listing,
 * the configured request-size limit, and transfer-complete signals. Each handler maps the client
 * path through ResolvePath, audits asynchronously, does the work, and turns any exception into the
 * response's ProcessStatus rather than throwing. It then stamps the elapsed time on it.
 * AppendToFile chunks drive notifications to a lazily resolved ITransferStatusHandler.
 * SetupProtobufSerializers registers the request and response types as Protobuf subtypes and must
 * run before they are serialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Configuration;
using System.Configuration;

using log4net;
using ProtoBuf.Meta;

using RalmeNex.IO.Compression;
using RalmeNex.Transfer;
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers;
using RalmeNex.Web.Services;
using RalmeNex.Web.Services.Common;

using ServiceUtilities = RalmeNex.Web.Services.Common.Utilities;

namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// ServiceStack dispatches each incoming request DTO to the method here whose parameter type
    /// matches it and whose name matches the HTTP verb, so Get, Post and Delete overloads are the
    /// public surface.
    /// </summary>
    public class FileServerService : global::ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Resolved on first use by getTransferStatusHandler and then reused for the rest of this
        /// service instance's life; null means no handler is registered in the container and no
        /// progress notifications are sent.
        /// </summary>
        private ITransferStatusHandler _transferStatus = null;
        /// <summary>
        /// Guards only the first resolution of _transferStatus so two threads using this instance
        /// do not both call TryResolve.
        /// </summary>
        private object _transferStatusLock              = new object();

        /// <summary>
        /// Listener settings resolved lazily by getListenerConfiguration; TransferComplete reads
        /// this field directly after calling that method.
        /// </summary>
        private ListenerV2ConfigurationElement _listenerConfig  = null;
        private object _listenerConfigLock                      = new object();
        
        /// <summary>
        /// One logger shared by all instances; most debug messages are wrapped in IsDebugEnabled
        /// checks so their format arguments are not built when debug logging is off.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof (FileServerService));
        
        /// <summary>
        /// Static so the one-time Protobuf registration in SetupProtobufSerializers is skipped on
        /// every later call in the same process, whichever instance or caller makes it.
        /// </summary>
        private static bool _serializersInitialized     = false;

        static FileServerService()
        {
            
        }


         /// <summary>
         /// Returns the container's ITransferStatusHandler, resolving it once with a
         /// check-lock-check pattern: the outer null test skips locking after the first success,
         /// and the inner test stops a second thread that waited on the lock from resolving again.
         /// </summary>
         private ITransferStatusHandler getTransferStatusHandler()
         {
             if (_transferStatus == null)
             {
                 lock (_transferStatusLock)
                 {
                     if (_transferStatus == null)
                     {
                         // TryResolve returns null instead of throwing when nothing is registered,
                         // so a missing handler leaves the field null and the next call tries
                         // again.
                         _transferStatus = this.TryResolve<ITransferStatusHandler>();
                     }
                 }
             }
             // Callers in this class ignore this return value and read _transferStatus afterwards,
             // which holds the same reference.
             return _transferStatus;
         }

         /// <summary>
         /// Same lazy, double-checked resolution as getTransferStatusHandler, applied to the
         /// listener configuration element.
         /// </summary>
         private ListenerV2ConfigurationElement getListenerConfiguration()
         {
             if (_listenerConfig == null)
             {
                 lock (_listenerConfigLock)
                 {
                     if (_listenerConfig == null)
                     {
                         // A null result here is tolerated: TransferComplete checks the field and
                         // does nothing when configuration is absent.
                         _listenerConfig = this.TryResolve<ListenerV2ConfigurationElement>();
                     }
                 }
             }
             return _listenerConfig;
         }



        /// <summary>
        /// Retrieve and serve metadata on a single file.
        /// </summary>
        /// <param name="request">The file metadata request object.</param>
        /// <returns>A file metadata response or appropriate error.</returns>
        /// <remarks> The exact file name is a required parameter. </remarks>
        public object Post(FileMetadata request)
        {
            // The stopwatch spans the whole handler, including failures, so Duration reports time
            // spent even for error responses.
            var s = new Stopwatch();
            s.Start();

            // Stays null until either the success path or the catch block builds it; both paths
            // assign it before Duration is written below.
            FileMetadataResponse response   = null;
            string fileName                 = string.Empty;

            try
            {
                // The client path is translated to a server path first; the translated name is
                // what gets audited, logged and opened.
                fileName = ResolvePath(request.FilePath);
                if (_log.IsDebugEnabled) _log.DebugFormat("FileMetadata: Changed archive path: [{0}] --> [{1}]", request.FilePath, fileName);

                AuditableRequest.AuditActivityAsync(request, "Retrieving metadata for [{0}]", fileName);

                var file        = new FileInfo(fileName);
                if (file.Exists)
                {
                    string checksum = null;
                    // Computing a checksum reads file content, so it is done only on request;
                    // otherwise null is passed and the response carries no checksum.
                    if (request.IncludeChecksum) checksum = RalmeNex.Transfer.FileMetadata.DetermineChecksum(file);
                    response = new FileMetadataResponse(request.Id, file, checksum);
                }
                else
                {
                    // Thrown rather than returned so the catch block produces the same error
                    // response and audit entry as any other failure.
                    throw new FileNotFoundException(string.Format("File not found: {0}", fileName));
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Retrieving metadata for [{0}] failed: {1}", fileName, e.Message);

                // The error response is built with a null file, so the client receives only the
                // request Id plus the exception details set on the next line.
                response = new FileMetadataResponse(request.Id, null);
            	response.ProcessStatus = new ProcessStatus(e);
                _log.Error(e);
            }

            s.Stop();
            // Written after the try/catch so both success and failure responses carry timing;
            // ProcessStatus here is either the one from the constructor or the one made from the
            // exception.
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Retrieve and serve a chukunk of a given file.
        /// </summary>
        /// <param name="request">The forward file request object.</param>
        /// <returns>A forward file object or appropriate error object.</returns>
        /// <remarks> Will return an error if the requested file chunk would attempt to read past the end of the file. </remarks>
        public object Post(ForwardFile request)
        {
            var s = new Stopwatch();
            s.Start();

            string fileName                 = string.Empty;

            // Created before the try so the catch block can attach the error to the same response
            // object.
            var response                    = new ForwardFileResponse(request.Id);

            try
            {
                fileName = ResolvePath(request.FilePath);
                if (_log.IsDebugEnabled) _log.DebugFormat("ForwardFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, fileName);

                AuditableRequest.AuditActivityAsync(request, "Forwarding file chunk [{0}], starting at byte [{1}].", fileName, request.Offset);

                
                var file        = new FileInfo(fileName);
                if (file.Exists)
                {
                    // An offset equal to or beyond the length is rejected; for a 1000-byte file,
                    // offsets 0 to 999 are served and 1000 raises the error below.
                    if (request.Offset < file.Length)
                    {
                        using (var fs = file.OpenRead())
                        {
                            // The last chunk is shortened to what remains: a 1000-byte file,
                            // offset 900 and ChunkSize 256 gives min(256, 100) = 100 bytes.
                            long toRead = Math.Min(request.ChunkSize, fs.Length - request.Offset);
                            
                            // Seek must happen before the read so the bytes come from Offset
                            // rather than from the start of the file.
                            fs.Seek(request.Offset, SeekOrigin.Begin);
                            response.Chunk = new byte[toRead];
                            // The cast to int is what Stream.Read requires; toRead never exceeds
                            // ChunkSize, so it fits whenever ChunkSize does.
                            fs.Read(response.Chunk, 0, (int) toRead);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Requested offset past end of file.");
                    }
                }
                else
                {
                    throw new FileNotFoundException(string.Format("File not found: {0}", fileName));
                }
            }
            catch (Exception e)
            {
                // The whole exception object, not just its message, is passed to the audit format
                // here.
                AuditableRequest.AuditActivityAsync(request, "Forwarding file chunk [{0}], starting at byte [{1}] failed: {2}", fileName, request.Offset, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Append a data chunk at a given offset to a file at the specified path, 
        /// creating the file if it does not exist.
        /// </summary>
        /// <param name="request">Append to file request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        /// <remarks>Missing intermediary directories are only created when automatic creation 
        /// of destination paths is enabled in configuration; otherwise an error is returned.</remarks>
        public object Post(AppendToFile request)
        {
            var s = new Stopwatch();
            s.Start();

            var response        = new AppendToFileResponse(request.Id);
            // Declared outside the try so the finally block can close whichever stream was opened,
            // even if writing or notifying throws.
            FileStream fs       = null;
            string fileName     = string.Empty;

            try
            {
                fileName = ResolvePath(request.FilePath);
                if (_log.IsDebugEnabled) _log.DebugFormat("AppendToFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, fileName);

                // The audited byte range is Offset to Offset plus chunk length; a null chunk is
                // audited as zero bytes.
                AuditableRequest.AuditActivityAsync(request, "Appending file chunk [{0}], bytes ({1} - {2}).", fileName, request.Offset, request.Offset + (request.Chunk == null ? 0 : request.Chunk.Length));

                var file        = new FileInfo(fileName);
                if (file.Exists)
                {
                    // A positive offset on an existing file means a later chunk of an upload in
                    // progress, so the file is opened for writing without truncation and earlier
                    // chunks stay intact.
                    if (request.Offset > 0)
                    {
                        fs = file.OpenWrite();
                    }
                    else
                    {
                        // Offset zero on an existing file means a new upload would replace it,
                        // which is allowed only when the request sets Overwrite.
                        if (request.Overwrite)
                        {
                            // Deleting before OpenWrite drops the old content; OpenWrite alone
                            // would leave old bytes past the end of the new data.
                            file.Delete();
                            fs = file.OpenWrite();
                        }
                        else
                        {
                            throw new InvalidOperationException("Offset zero invalid; File already exists and overwrite is disabled.");
                        }
                    }
                }
                else
                {
                    // Defaults to false so that, without readable configuration, missing
                    // directories cause an error instead of being created.
                    var autoCreateDestinationPaths  = false;
                    var fsConfig                    = FileServerConfigurationSection.GetSection();
                    // Each level of the configuration chain is null-checked because any one of
                    // them may be absent.
                    if (fsConfig != null && fsConfig.FileServerConfig != null && fsConfig.FileServerConfig.ListenerConfiguration != null)
                    {
                        autoCreateDestinationPaths = fsConfig.FileServerConfig.ListenerConfiguration.AutoCreateDestinationPaths;
                    }
                    else
                    {
                        _log.WarnFormat("AppendToFile: Unable to load FileServerConfigurationSection/FileServerConfig/ListenerConfiguration; autoCreateDestinationPaths defaulted to false.");
                    }
                    // Only checked for new files; an existing file already has its directory.
                    if (! file.Directory.Exists)
                    {
                        if (autoCreateDestinationPaths)
                            Directory.CreateDirectory(file.DirectoryName);
                        else
                            throw new DirectoryNotFoundException(string.Format("Directory not found: {0}; autocreate directories disabled.", file.DirectoryName));
                    }
                    
                    // Create makes a new, empty file; the seek below then positions the write at
                    // the requested Offset.
                    fs = file.Create();
                }

                // FileStream allows seeking past the current end, and writing there extends the
                // file, so a chunk for a new file with a non-zero offset is still written at that
                // position.
                fs.Seek(request.Offset, SeekOrigin.Begin);   
                fs.Write(request.Chunk, 0, request.Chunk.Length);

                // Resolves the shared handler into _transferStatus; notifications are skipped when
                // none is registered.
                getTransferStatusHandler();
                if (_transferStatus != null)
                {
                    // ChunkState tells which part of an upload this call carried; these
                    // notifications run after the write but before the stream is closed in
                    // finally.
                    switch (request.ChunkState)
                    {
                        // A single-chunk upload raises both start and completion in one call, in
                        // that order.
                        case ChunkStates.Only:
                            _transferStatus.TransferStarted(new TransferStatus(file, file.Name));
                            _transferStatus.FileTransferComplete(new TransferStatus(file, file.Name, TransferState.Transferred));
                            break;
                        case ChunkStates.First:
                            _transferStatus.TransferStarted(new TransferStatus(file, file.Name));
                            break;
                        case ChunkStates.Middle:
                            // Progress is the offset as a share of the total length, truncated to
                            // a whole percent: Offset 5,000,000 of Length 20,000,000 gives 0.25
                            // and reports 25.
                            float p = ((float)request.Offset / (float)request.Length);
                            _transferStatus.ProgressChanged((int)(p * 100), new TransferStatus(file, file.Name));
                            break;
                        case ChunkStates.Last:
                            _transferStatus.FileTransferComplete(new TransferStatus(file, file.Name, TransferState.Transferred));
                            break;
                        // Any other ChunkState writes the data but sends no notification.
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Appending file chunk [{0}], bytes ({1} - {2}) failed: {3}", fileName, request.Offset, request.Offset + (request.Chunk == null ? 0 : request.Chunk.Length), e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            finally
            {
                // Runs on success and failure alike so the file handle is released whether or not
                // the write or a notification threw.
                if (fs != null) fs.Close();
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Delete a given file.
        /// </summary>
        /// <param name="request">The delete file request object.</param>
        /// <returns>An appropriate response object: either success or error.</returns>
        /// <remarks>Will return success even if the file does not exist.</remarks>
        public object Post(DeleteFile request)
        {
            var s = new Stopwatch();
            s.Start();

            var response        = new DeleteFileResponse(request.Id);
            string fileName     = string.Empty;

            try
            {
                fileName = ResolvePath(request.FilePath);
                if (_log.IsDebugEnabled) _log.DebugFormat("DeleteFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, fileName);

                AuditableRequest.AuditActivityAsync(request, "Deleting file [{0}]", fileName);

                var file        = new FileInfo(fileName);
                // A missing file is not an error: nothing is deleted and the default success
                // response is returned.
                if (file.Exists)
                {
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Deleting file [{0}] failed: {1}", fileName, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Lets clients read the limit with an HTTP GET; it shares all behaviour with the Post
        /// overload.
        /// </summary>
        public object Get(MaxRequestLength request)
        {
            return Post(request);
        }

        /// <summary>
        /// Retrieve the maximum request length as set in web.config under the current configuration.
        /// </summary>
        /// <param name="request">Maximum Request Length request object.</param>
        /// <returns>An appropriate response: either an object containing the maximum request length setting (in KBytes), or an error.</returns>
        /// <remarks> Defaults to 4096 (the standard ASP.Net default) if the value is unable to be loaded. </remarks>
        public object Post(MaxRequestLength request)
        {
            var s = new Stopwatch();
            s.Start();

            AuditableRequest.AuditActivityAsync(request, "Providing MaxRequestLength from configuration.");
            
            var response    = new MaxRequestLengthResponse(request.Id);

            try
            {
                // Reads the ASP.NET httpRuntime section of the current configuration; its
                // MaxRequestLength value is in kilobytes.
                var section = "system.web/httpRuntime";
                var runtime = ConfigurationManager.GetSection(section) as HttpRuntimeSection;
                if (runtime == null)
                {
                    if (_log.IsInfoEnabled) _log.InfoFormat("Unable to load configuration section [{0}]; defaulting MaxRequestLength to 4096.", section);
                    // The fallback is used when the section cannot be loaded as an
                    // HttpRuntimeSection; that case is logged at info level, not treated as an
                    // error.
                    response.MaxRequestLength = 4096;
                }
                else
                {
                    response.MaxRequestLength = runtime.MaxRequestLength;
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Providing MaxRequestLength from configuration failed: {0}", e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Maps HTTP DELETE onto the same logic as Post(DeleteFile), including success when the
        /// file is already absent.
        /// </summary>
        public object Delete(DeleteFile request)
        {
            return Post(request);
        }

        /// <summary>
        /// Creates a compressed zip file archive containing directories and/or files as specified in request parameters.
        /// </summary>
        /// <param name="request">Zip request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        public object Post(Zip request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new ZipResponse(request.Id);

            string zipFile      = string.Empty;
            string dir          = string.Empty;
            string file         = string.Empty;
                            
            try
            {
                // The archive name is resolved like every other path before the AddFiles calls
                // below use it.
                zipFile = ResolvePath(request.FileName);
                if (_log.IsDebugEnabled) _log.DebugFormat("Zip: Changed archive path: [{0}] --> [{1}]", request.FileName, zipFile);

                // Directories and Files are read here for their lengths, so both arrays must be
                // non-null for auditing and for the loops below.
                AuditableRequest.AuditActivityAsync(request, "Zipping [{0}] directories and [{1}] individual files to archive [{2}].", request.Directories.Length, request.Files.Length, zipFile);

                var dirs        = new List<string>();
                var files       = new List<string>();

                // All paths are resolved first so a failing resolution stops the request before
                // anything is added to the archive; dir and file keep the last resolved value.
                foreach (var d in request.Directories)
                {
                    dir             = ResolvePath(d);
                    dirs.Add(dir);
                    if (_log.IsDebugEnabled) _log.DebugFormat("Zip: Changed directory path: [{0}] --> [{1}]", d, dir);
                }
                
                foreach (var f in request.Files)
                {
                    file            = ResolvePath(f);
                    files.Add(file);
                    if (_log.IsDebugEnabled) _log.DebugFormat("Zip: Changed file path: [{0}] --> [{1}]", f, file);
                }

                // AddFiles is called on the archive path string and is given each directory with
                // the request's SearchPattern and IncludeSubdirectories options.
                foreach (var d in dirs)
                {
                    zipFile.AddFiles(d, request.SearchPattern, request.IncludeSubdirectories);
                }
                
                // Individual files that do not exist are dropped silently rather than failing the
                // request.
                var resolvedFiles = new List<FileInfo>();
                foreach (var f in files)
                {
                    var fileInfo = new FileInfo(f);
                    if (fileInfo.Exists) resolvedFiles.Add(fileInfo);
                }
                
                // The per-file call is made only when at least one listed file exists.
                if (resolvedFiles.Count > 0)
                    zipFile.AddFiles(resolvedFiles);
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Zipping [{0}] directories and [{1}] individual files to archive [{2}] failed: {3}",
                    request.Directories.Length, request.Files.Length, zipFile, e);

                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
                
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Unzips an archive to a given location.
        /// </summary>
        /// <param name="request">Unzip request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        public object Post(Unzip request)
        {
            var s = new Stopwatch();
            s.Start();
            
            // This handler returns the same response type as Zip.
            var response        = new ZipResponse(request.Id);

            string zipFile      = string.Empty;
            string extractPath  = string.Empty;

            try
            {
                // Both the archive and the extraction target go through ResolvePath, so clients
                // pass paths in the same form as elsewhere.
                zipFile = ResolvePath(request.ArchivePath);
                extractPath = ResolvePath(request.ExtractionPath);
                if (_log.IsDebugEnabled) 
                {
                    _log.DebugFormat("Unzip: Changed archive path: [{0}] --> [{1}]", request.ArchivePath, zipFile);
                    _log.DebugFormat("Unzip: Changed extraction path: [{0}] --> [{1}]", request.ExtractionPath, extractPath);
                }

                AuditableRequest.AuditActivityAsync(request, "Unzipping [{0}] to [{1}].", zipFile, extractPath);

                // ExtractToDirectory creates the target directory if needed and throws if an
                // extracted file would overwrite an existing one; such failures come back in
                // ProcessStatus.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, extractPath);
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Unzipping [{0}] to [{1}] failed: {2}.", zipFile, extractPath, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Clears a directory of files, optionally including all subdirectories and their contents.
        /// </summary>
        /// <param name="request">Clear directory request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        /// <remarks> Does NOT delete the directory itself. </remarks>
        public object Post(ClearDirectory request)
        {
            var s = new Stopwatch();
            s.Start();

            var response    = new ClearDirectoryResponse(request.Id);
            string path     = string.Empty;

            try
            {
                path = ResolvePath(request.Path);
                if (_log.IsDebugEnabled) _log.DebugFormat("ClearDirectory: Changed path: [{0}] --> [{1}]", request.Path, path);

                // The audit text records whether subdirectories are included, so the log shows
                // which kind of clear was asked for.
                AuditableRequest.AuditActivityAsync(request, "Clearing directory [{0}] of files{1}.", path, request.IncludeSubdirectories ? " and subdirectories" : " only");

                var dir         = new DirectoryInfo(path);
                if (dir.Exists)
                {
                    // GetFiles lists only the top level; files inside subdirectories go only when
                    // the whole subdirectory is deleted below.
                    var files   = dir.GetFiles();

                    if (_log.IsDebugEnabled) _log.DebugFormat("ClearDirectory: Deleting [{0}] files.", files.Length);
                    foreach (var file in files)
                    {
                        file.Delete();
                    }

                    if (request.IncludeSubdirectories)
                    {
                        var dirs    = dir.GetDirectories();
                        if (_log.IsDebugEnabled) _log.DebugFormat("ClearDirectory: Deleting [{0}] subdirectories.", dirs.Length);
                        
                        foreach (var d in dirs)
                        {
                            // The true argument deletes each subdirectory with everything in it.
                            d.Delete(true);
                        }
                    }
                    else
                    {
                        if (_log.IsDebugEnabled) _log.Debug("ClearDirectory: subdirectories not deleted, by request.");
                    }
                }
                else
                {
                    ((global::ServiceStack.ServiceInterface.ServiceModel.ResponseStatus)response.ProcessStatus).Message = string.Format("Unable to clear directory: [{0}]; directory not found.", path);
                    // A missing directory is reported through the response message and an info
                    // log, not as an exception, so ProcessStatus is not replaced by an error.
                    if (_log.IsInfoEnabled) _log.Info(response.ResponseStatus.Message);
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Clearing directory [{0}] failed: {1}.", path, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Ensures a path exists. Will create a directory path, including any currently missing subdirectories.
        /// </summary>
        /// <param name="request">Ensure Directory Path Exists request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        /// <remarks> Can create missing subdirectories. </remarks>
        public object Post(EnsurePathExists request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new EnsurePathExistsResponse(request.Id);
            string path     = string.Empty;

            try
            {
                path = ResolvePath(request.Path);
                if (_log.IsDebugEnabled) _log.DebugFormat("EnsurePathExists: Changed path: [{0}] --> [{1}]", request.Path, path);

                AuditableRequest.AuditActivityAsync(request, "Ensuring directory path exists [{0}].", path);

                var dir         = new DirectoryInfo(path);
                // CreateDirectory builds every missing level of the path and does nothing if the
                // full path already exists, so repeated calls succeed.
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Ensuring directory path exists  [{0}] failed: {1}.", path, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        public object Post(GetPath request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new GetPathResponse(request.Id);
            string path    = string.Empty;

            try
            {
                // Unlike the other handlers, the path comes from Utilities.GetPath with the whole
                // request rather than from ResolvePath, and it is not audited on success.
                path = Utilities.GetPath(request, null);
                var dir         = new DirectoryInfo(path);
                // The directory is created before its path is returned, so the client receives a
                // path that exists on success.
                Directory.CreateDirectory(path);
                response.Path = path;
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Get path with path context [{0}] failed: {1}.", request.PathContext, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Returns a listing of files and directories found at the requested path.
        /// </summary>
        /// <param name="request">Directory Listing request object.</param>
        /// <returns>An appropriate response: either a requested directory listing, or an error.</returns>
        public object Post(DirectoryListing request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new DirectoryListingResponse(request.Id);
            string path     = string.Empty;

            try
            {
                path = ResolvePath(request.Path);
                if (_log.IsDebugEnabled) _log.DebugFormat("DirectoryListing: Changed path: [{0}] --> [{1}]", request.Path, path);

                AuditableRequest.AuditActivityAsync(request, "Retrieving directory listing [{0}].", path);
                // Passed by reference so GetDirectoryMetadata can change the depth; whatever value
                // it leaves is sent back in response.Depth for the client to compare with what it
                // asked for.
                var actualDepth     = request.Depth;
                response.Listing    = DirectoryMetadata.GetDirectoryMetadata(path, request.FileSearchPattern, request.DirSearchPattern, ref actualDepth);
                response.Depth      = actualDepth;
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Retrieving directory listing [{0}] failed: {1}.", path, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Copies an existing file from one specified path to another.
        /// </summary>
        /// <param name="request">Copy File request object.</param>
        /// <returns>An appropriate response: either success or error.</returns>
        public object Post(CopyFile request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new CopyFileResponse(request.Id);
            string path     = string.Empty;
            string cPath    = string.Empty;

            try
            {
                path = ResolvePath(request.FilePath);
                if (_log.IsDebugEnabled) _log.DebugFormat("CopyFile: Changed file path: [{0}] --> [{1}]", request.FilePath, path);

                cPath = ResolvePath(request.CopyPath);
                if (_log.IsDebugEnabled) _log.DebugFormat("CopyFile: Changed copy path: [{0}] --> [{1}]", request.CopyPath, cPath);

                AuditableRequest.AuditActivityAsync(request, "Copying file [{0}] to [{1}].", path, cPath);

                var fileInfo            = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    // A destination with an extension is treated as the target file name;
                    // otherwise it is taken as a folder and the source name is appended, so
                    // copying data.csv to D:\out yields D:\out\data.csv while D:\out\report.txt is
                    // used as given.
                    if (Path.HasExtension(cPath))
                    {
                        // Overwrite is handed to CopyTo, which throws if the target exists and
                        // overwriting is off.
                        fileInfo.CopyTo(cPath, request.Overwrite);
                    }
                    else
                    {
                        fileInfo.CopyTo(Path.Combine(cPath, fileInfo.Name), request.Overwrite);
                    }
                }
                else
                {
                    // Passing the resolved path as the file name lets the exception report which
                    // file was missing.
                    throw new FileNotFoundException("File not found.", path);
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "Retrieving directory listing [{0}] failed: {1}.", path, e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }
            
            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        public object Post(TransferComplete request)
        {
            var s = new Stopwatch();
            s.Start();
            
            var response    = new TransferCompleteResponse(request.Id);
            string path     = string.Empty;

            try
            {
                getTransferStatusHandler();
                
                getListenerConfiguration();
                // Without listener configuration or contexts, the request completes with success
                // and no notification is sent.
                if (_listenerConfig != null && _listenerConfig.Contexts != null)
                {
                    // The default context decides where completion is reported; a null context
                    // also ends the request silently.
                    var context = _listenerConfig.Contexts.GetDefaultContext();
                    if (context != null)
                    {
                        // A new ControlFileTransferStatus is built for each request from the
                        // chosen context rather than reusing _transferStatus.
                        var tsh         = new ControlFileTransferStatus(context);
                        var files       = new List<TransferStatus>();
                        foreach (var f in request.Files)
                        {
                            // path keeps the last resolved file, so a failure later in the loop
                            // still has a path value.
                            path = ResolvePath(f);
                            if (_log.IsDebugEnabled) 
                            {
                                if (_log.IsDebugEnabled) _log.DebugFormat("Received TransferComplete for file: [{0}] ", path);
                            }
                            
                            var file    = new FileInfo(path);
                            
                            // Each listed file is marked Transferred without checking that it
                            // exists; the FileInfo is only a holder for the path and name.
                            files.Add(new TransferStatus(file, file.Name, TransferState.Transferred));
                        }
                        
                        // All files are reported in one call after the loop, so the handler sees
                        // the whole batch at once.
                        tsh.TransferComplete(files);
                    }
                }
            }
            catch (Exception e)
            {
                AuditableRequest.AuditActivityAsync(request, "TransferFileComplete failed: {0}.", e);
                _log.Error(e);
                response.ProcessStatus = new ProcessStatus(e);
            }

            s.Stop();
            response.ProcessStatus.Duration     = s.Elapsed.ToString();
            return response;
        }

        /// <summary>
        /// Public and static so other code can use the same client-to-server path translation as
        /// the handlers here.
        /// </summary>
        public static string ResolvePath(string path)
        {
            return Utilities.ResolvePath(path);
        }

        /// <summary>
        /// Returns the text found between pairs of percent signs: a leading space is added, the
        /// string is split on '%', and every odd-index piece is kept.
        /// </summary>
        private static string[] getRemainingTokens(string s)
        {
            // if we get a string that ends with a controller only, then the escaped CheckFile URI ends the same way.
            // so prepend a a non-% char for the split to work, to capture as token the String.Empty between the 
            // ending %'s unless we prefix some character to the string.
            s           = " " + s;   

            // For "x%T1%y%T2%" the prefixed string splits into " x", "T1", "y", "T2" and an empty
            // piece, and the loop keeps indexes 1 and 3, giving T1 and T2.
            var sArray  = s.Split('%');
            var res     = new List<string>();
            for (int i = 1; i < sArray.Length; i+=2)
            {
                res.Add(sArray[i]);
            }

            return res.ToArray();
        }

        /// <summary>
        /// Registers this service's request and response types in protobuf-net's default model; the
        /// first call in a process does the work, and later calls only log.
        /// </summary>
        public static void SetupProtobufSerializers(bool compile)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Setting up Protobuf Serializers. Already run? [{0}]", _serializersInitialized);
            }

            // The flag is tested and set without a lock, so only one thread should run the first
            // call; the compile argument matters only on that first call.
            if (!_serializersInitialized)
            {
                // Set before registering, so any later call skips registration even if this one
                // throws part way through.
                _serializersInitialized = true;
                
                // The shared setup runs first with compile false; this method decides below
                // whether to compile, after its own subtypes are added.
                ServiceUtilities.SetupProtobufSerializers(false);

                // Each request type becomes a subtype of Request under a fixed field number, 200
                // to 207, and the matching response uses the same number under Response.
                var req = RuntimeTypeModel.Default[typeof (Request)];
                // Field numbers identify subtypes on the wire, so a number that changes or clashes
                // would break messages exchanged with peers using the earlier assignment.
                ServiceUtilities.TryAddSubType(req, 200, typeof(AppendToFile));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(AppendToFile));
                
                ServiceUtilities.TryAddSubType(req, 201, typeof(DeleteFile));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(DeleteFile));
                
                ServiceUtilities.TryAddSubType(req, 202, typeof(FileMetadata));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(FileMetadata));
                
                ServiceUtilities.TryAddSubType(req, 203, typeof(ForwardFile));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(ForwardFile));

                ServiceUtilities.TryAddSubType(req, 204, typeof(MaxRequestLength));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(MaxRequestLength));

                ServiceUtilities.TryAddSubType(req, 205, typeof(GetPath));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(GetPath));

                ServiceUtilities.TryAddSubType(req, 206, typeof(CopyFile));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(CopyFile));
                
                ServiceUtilities.TryAddSubType(req, 207, typeof(TransferComplete));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(TransferComplete));

                // Lists every subtype registered on Request, including those added outside this
                // method, to help check the numbering.
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Request [{0}]", req.Type.Name);
                    foreach (var sub in req.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", sub.FieldNumber, sub.DerivedType.Type.Name);                    
                    }
                }

                // Response subtypes mirror the request numbering, pairing each operation's request
                // and response under one number.
                var resp = RuntimeTypeModel.Default[typeof (Response)];
                ServiceUtilities.TryAddSubType(resp, 200, typeof(AppendToFileResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(AppendToFileResponse));
                
                ServiceUtilities.TryAddSubType(resp, 201, typeof(DeleteFileResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(DeleteFileResponse));
                
                ServiceUtilities.TryAddSubType(resp, 202, typeof(FileMetadataResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(FileMetadataResponse));

                ServiceUtilities.TryAddSubType(resp, 203, typeof(ForwardFileResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(ForwardFileResponse));

                ServiceUtilities.TryAddSubType(resp, 204, typeof(MaxRequestLengthResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(MaxRequestLengthResponse));

                ServiceUtilities.TryAddSubType(resp, 205, typeof(GetPathResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(GetPathResponse));

                ServiceUtilities.TryAddSubType(resp, 206, typeof(CopyFileResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(CopyFileResponse));

                ServiceUtilities.TryAddSubType(resp, 207, typeof(TransferCompleteResponse));
                ServiceUtilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(TransferCompleteResponse));
                
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Response [{0}]", resp.Type.Name);
                    foreach (var sub in resp.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", sub.FieldNumber, sub.DerivedType.Type.Name);                    
                    }
                }
            
                // CompileInPlace makes the default model build its serializers now rather than on
                // first use; it runs only when the caller asks.
                if (compile)
                {
                    RuntimeTypeModel.Default.CompileInPlace();
                }
            }
        }
    }
}
