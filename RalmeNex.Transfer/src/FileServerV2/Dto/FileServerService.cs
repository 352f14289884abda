/*
 * Exposes disk operations to remote clients as request handlers. The operations are reading file
 * metadata and chunks, appending uploaded chunks, deleting and copying files, zipping, unzipping,
 * clearing and creating directories, listing directories, building file sets and finishing
 * transfers. Each handler starts a typed response from its request, maps every client path through
 * ResolvePath, issues an audit entry, does the disk work, and ends the response; exceptions are
 * logged, audited and returned in the response instead of thrown. Uploads arrive as repeated
 * AppendToFile calls whose ChunkState drives a status handler, and a later TransferComplete moves
 * files out of a configured temporary folder and hands them to a control-file handler.
 * SetupProtobufSerializers must run before these request and response types are serialized,
 * because it registers them as subtypes of their base types.
 */
using log4net;
using RalmeNex.Transfer;
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Transfer.FileServer.ListenerTransferStatusHandlers;
using RalmeNex.Web.Services.Common;
using ProtoBuf.Meta;
using System;

using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using RalmeNex.IO.Compression;
using System.Web.Configuration;
using ServiceStack.ServiceInterface;
using RalmeNex.Transfer.FileServer.Dto;
using System.Diagnostics;
using RalmeNex.Rpc;
using RalmeNex.Web.Services.Common.Logging;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
    using Utilities = RalmeNex.Web.Services.Common.Utilities;

    /// <summary>
    /// Handlers are picked by request type and verb: most answer Post, while DeleteFile also
    /// answers Delete and MaxRequestLength also answers Get, both by forwarding to the Post
    /// handler.
    /// </summary>
    public class FileServerService : Service
    {
        /// <summary>
        /// Shared by all instances and by the static setup method, so it is assigned in the static
        /// constructor before either can run.
        /// </summary>
        private static readonly ILog _log;
        /// <summary>
        /// Set at the start of the first SetupProtobufSerializers call, so later calls only log and
        /// skip the registration.
        /// </summary>
        static bool _serializersInitialized;
    
        static FileServerService()
        {
            _log = LogManager.GetLogger(typeof(FileServerService));
            _serializersInitialized = false;
        }

        /// <summary>
        /// Cached status handler used by AppendToFile; it stays null until getTransferStatusHandler
        /// first runs on this instance.
        /// </summary>
        private ITransferStatusHandler _transferStatus = null;
        private object _transferStatusLock = new object();
        /// <summary>
        /// Double-checked lazy creation: the outer test skips the lock once the handler exists, and
        /// the inner test stops two threads that both saw null from each creating one. The value
        /// built is a LogTransferStatus with a null argument, so a non-null handler is returned.
        /// </summary>
        private ITransferStatusHandler getTransferStatusHandler()
        {
            if (_transferStatus == null)
            {
                lock (_transferStatusLock)
                {
                    if (_transferStatus == null)
                    {
                        _transferStatus = new LogTransferStatus(null);                       
                    }
                }
            }
            return _transferStatus;
        }

        /// <summary>
        /// Listener configuration taken from the service container; if TryResolve yields null, the
        /// field stays null and each later call tries the resolve again.
        /// </summary>
        private ListenerV2ConfigurationElement _listenerConfig = null;
        private object _listenerConfigLock = new object();
        /// <summary>
        /// Same double-checked pattern as getTransferStatusHandler. GetPath and TransferComplete
        /// call it only to fill _listenerConfig and then read the field, while GetFileSet uses the
        /// returned value.
        /// </summary>
        private ListenerV2ConfigurationElement getListenerConfiguration()
        {
            if (_listenerConfig == null)
            {
                lock (_listenerConfigLock)
                {
                    if (_listenerConfig == null)
                    {
                        _listenerConfig = TryResolve<ListenerV2ConfigurationElement>();
                    }
                }
            }
            return _listenerConfig;
        }

        /// <summary>
        /// Reports metadata for one file from its FileInfo, plus a checksum only when
        /// IncludeChecksum is set. A missing file does not throw; it ends the response with code
        /// 100 and a not-found message, after a warning if warnings are enabled.
        /// </summary>
        public object Post(FileMetadata request)
        {
           // Response.Start ties the response to the request; every handler here ends it with
           // End() inside the try or End(ex) in the catch.
           var response = RalmeNex.Rpc.Response.Start<FileMetadataResponse>(request, FileMetadataResponse.Create);
            // Declared before the try so the catch can name the path in its audit text; it is
            // still empty if ResolvePath itself failed.
            string archivePath = string.Empty;
            try
            {
                archivePath = ResolvePath(request.FilePath);
                // The lambda defers formatting, so the message is built only when debug logging is
                // on.
                _log.IfDebug(_ => _.DebugFormat("FileMetadata: Changed archive path: [{0}] --> [{1}]", request.FilePath, archivePath));

                // The audit call is issued before the file is touched, so an attempt is recorded
                // even when it fails afterwards.
                request.AuditActivityAsync("Retrieving metadata for [{0}]", archivePath);
                var fi = new FileInfo(archivePath);
                if (fi.Exists)
                {
                    string checksum = null;
                    if (request.IncludeChecksum)
                    {
                        // The checksum stays null unless the caller asks for it.
                        checksum = RalmeNex.Transfer.FileMetadata.DetermineChecksum(fi);
                    }

                    response.SetMetadata(fi, checksum);

                    response.End();
                }
                else
                {
                    var msg = string.Format("File not found: {0}", archivePath);
                    if (_log.IsWarnEnabled)
                    {
                        _log.Warn(msg);
                    }
                    response.End(100, msg);
                }
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Retrieving metadata for [{0}] failed: {1}", archivePath, ex.Message);
                response.End(ex);
                _log.Error(ex);
            }
            return response;
        }


        /// <summary>
        /// Serves one piece of an existing file, starting at Offset and at most ChunkSize bytes
        /// long, for a client reading the file chunk by chunk. A missing file or an offset that is
        /// out of range is thrown and returned as an error, not as an empty chunk.
        /// </summary>
        public object Post(ForwardFile request)
        {
            string filePath = string.Empty;
            var response = RalmeNex.Rpc.Response.Start<ForwardFileResponse>(request, ForwardFileResponse.Create);
            try
            {
                filePath = ResolvePath(request.FilePath);
                _log.IfDebug(_ => _.DebugFormat("ForwardFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, filePath));

                request.AuditActivityAsync("Forwarding file chunk [{0}], starting at byte [{1}].", filePath, request.Offset);
                var fi = new FileInfo(filePath);
                if (fi.Exists)
                {
                    // An offset equal to the length is rejected as well, so a zero-length file
                    // cannot be read through this handler: 0 < 0 is false.
                    if (request.Offset < fi.Length)
                    {
                        using (var fs = fi.OpenRead())
                        {
                            // The last chunk is sized to what remains. Example: a 1,000-byte file
                            // read at offset 900 with ChunkSize 256 gives min(256, 100) = 100
                            // bytes.
                            var cl = Math.Min(request.ChunkSize, fs.Length - request.Offset);
                            fs.Seek(request.Offset, SeekOrigin.Begin);
                            // The buffer length comes from the computed size, which must fit in an
                            // int for the cast in the read below.
                            response.Chunk = new byte[cl];
                            fs.Read(response.Chunk, 0, (int)cl);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Requested offset past end of file.");
                    }
                }
                else
                {
                    throw new FileNotFoundException(string.Format("File not found: {0}", filePath));
                }

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Forwarding file chunk [{0}], starting at byte [{1}] failed: {2}", filePath, request.Offset, ex);
                _log.Error(ex);
                response.End(ex); 
            }
            return response;
        }


        /// <summary>
        /// Writes one uploaded chunk into the destination at Offset, creating, continuing or
        /// replacing the file as the offset and flags allow, then raises status events by
        /// ChunkState.
        /// </summary>
        public object Post(AppendToFile request)
        {
            var response = RalmeNex.Rpc.Response.Start<AppendToFileResponse>(request, AppendToFileResponse.Create);
            // Opened in one of the branches below and closed in the finally block on every path,
            // including failures.
            FileStream destination = null;
            string destinationPath = string.Empty;

            try
            {
                destinationPath = ResolvePath(request.FilePath);
                _log.IfDebug(_ => _.DebugFormat("AppendToFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, destinationPath));

                request.AuditActivityAsync("Appending file chunk [{0}], bytes ({1} - {2}).", destinationPath, request.Offset, request.Offset + (request.Chunk == null ? 0 : request.Chunk.Length));
                var dfi = new FileInfo(destinationPath); 
                if (dfi.Exists)
                {
                    // An existing file with a nonzero offset is continued: OpenWrite does not
                    // truncate, and the chunk overwrites whatever lies at that offset.
                    if (request.Offset > 0)
                    {
                        destination = dfi.OpenWrite();
                    }
                    else
                    {
                        // Offset zero on an existing file starts a new upload of the same name,
                        // allowed only with Overwrite. Deleting first means no bytes of an older,
                        // longer file remain past the new content.
                        if (request.Overwrite)
                        {
                            dfi.Delete();
                            destination = dfi.OpenWrite();
                        }
                        else
                        {
                            throw new InvalidOperationException("Offset zero invalid; File already exists and overwrite is disabled.");
                        }
                    }
                
                }
                else
                {
                    // For a new file, creating missing directories depends on
                    // AutoCreateDestinationPaths; if any level of that configuration is missing,
                    // the flag stays false and a warning is logged.
                    var autoCreateDestinationPaths = false;
                    FileServerConfigurationSection fileServerSection = FileServerConfigurationSection.GetSection();
                    if ((fileServerSection == null) || 
                        (fileServerSection.FileServerConfig == null) || 
                        fileServerSection.FileServerConfig.ListenerConfiguration == null)
                    {
                        _log.WarnFormat("AppendToFile: Unable to load FileServerConfigurationSection/FileServerConfig/ListenerConfiguration; autoCreateDestinationPaths defaulted to false.");
                    }
                    else
                    {
                        autoCreateDestinationPaths = fileServerSection.FileServerConfig.ListenerConfiguration.AutoCreateDestinationPaths;
                    }

                    // Without auto-create, a missing parent directory fails the chunk with
                    // DirectoryNotFoundException; with it, CreateDirectory builds every missing
                    // level.
                    if (!dfi.Directory.Exists) 
                    {
                        if (autoCreateDestinationPaths)
                            Directory.CreateDirectory(dfi.DirectoryName);
                        else
                            throw new DirectoryNotFoundException(string.Format("Directory not found: {0}; autocreate directories disabled.", dfi.DirectoryName));
                    }

                    // A new file is created even when Offset is above zero; the seek below then
                    // places the chunk at that offset in the empty file.
                    destination = dfi.Create();                
                }

                // Seeking to Offset places the chunk by offset alone, whichever of the branches
                // above opened the stream.
                destination.Seek(request.Offset, SeekOrigin.Begin);
                // A null Chunk fails here on its Length and goes to the catch, whose audit text
                // treats a null chunk as zero bytes.
                destination.Write(request.Chunk, 0, request.Chunk.Length);

                // Events depend only on ChunkState: Only reports start and completion together,
                // First reports start, Middle reports a percentage, Last reports completion, and
                // other values report nothing.
                var transferStatus = this.getTransferStatusHandler();
                if (transferStatus != null)
                {
                    switch (request.ChunkState)
                    {
                        case ChunkStates.Only:
                            transferStatus.TransferStarted(new TransferStatus(dfi, dfi.Name));
                            transferStatus.FileTransferComplete(new TransferStatus(dfi, dfi.Name, TransferState.Transferred));
                            break;

                        case ChunkStates.First:
                            transferStatus.TransferStarted(new TransferStatus(dfi, dfi.Name));
                            break;

                        case ChunkStates.Middle:
                            // Progress is Offset over total Length, so it counts bytes before this
                            // chunk. Example: Offset 2,500,000 of Length 10,000,000 gives 0.25,
                            // reported as 25.
                            float progressDecimal = ((float)request.Offset / (float)request.Length);
                            transferStatus.ProgressChanged((int)(progressDecimal * 100), new TransferStatus(dfi, dfi.Name));
                            break;

                        case ChunkStates.Last:
                            transferStatus.FileTransferComplete(new TransferStatus(dfi, dfi.Name, TransferState.Transferred));
                            break;

                        default:
                            break;
                    }
                }

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Appending file chunk [{0}], bytes ({1} - {2}) failed: {3}", destinationPath, request.Offset, request.Offset + (request.Chunk == null ? 0 : request.Chunk.Length), ex);
                _log.Error(ex);
                response.End(ex);
            }
            finally
            {
                // Closing in finally releases the handle even when the seek, the write or a status
                // call throws.
                if (destination != null)
                    destination.Close();
            }
            return response;
        }

        /// <summary>
        /// Deletes one file; a file that does not exist is not an error, so repeating the call
        /// still ends normally. The Delete verb handler further down forwards here.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(DeleteFile request)
        {
            var timer = new Stopwatch();
            timer.Start();            
            var response = RalmeNex.Rpc.Response.Start<DeleteFileResponse>(request, DeleteFileResponse.Create);
            string filePath = string.Empty;

            try
            {             
                filePath = ResolvePath(request.FilePath);
                _log.IfDebug(_ => _.DebugFormat("DeleteFile: Changed archive path: [{0}] --> [{1}]", request.FilePath, filePath));

                request.AuditActivityAsync("Deleting file [{0}]", filePath);
                var fi = new FileInfo(filePath);
                if (fi.Exists)
                {
                    fi.Delete();
                }

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Deleting file [{0}] failed: {1}", filePath, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;

        }


        /// <summary>
        /// GET requests for the limit are answered by the POST handler below.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Get(MaxRequestLength request)
        {
            return Post(request); 
        }

        /// <summary>
        /// Returns maxRequestLength from the system.web/httpRuntime section, which ASP.NET measures
        /// in kilobytes. If the section cannot be loaded, 4096 is returned, the ASP.NET default for
        /// that setting.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(MaxRequestLength request)
        {
            // This audit call sits before the try, outside the handler's error handling.
            request.AuditActivityAsync("Providing MaxRequestLength from configuration.");
            var response = RalmeNex.Rpc.Response.Start<MaxRequestLengthResponse>(request, MaxRequestLengthResponse.Create);
            try
            {
                
                var sectionName = "system.web/httpRuntime";
                HttpRuntimeSection section = System.Configuration.ConfigurationManager.GetSection(sectionName) as System.Web.Configuration.HttpRuntimeSection;
                if (section == null)
                {
                    if (_log.IsInfoEnabled)
                        _log.InfoFormat("Unable to load configuration section [{0}]; defaulting MaxRequestLength to 4096.", sectionName);
                    response.MaxRequestLength = 4096;
                    response.End();
                    return response;
                }
                response.MaxRequestLength = section.MaxRequestLength;
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Providing MaxRequestLength from configuration failed: {0}", ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// HTTP DELETE reuses the POST implementation.
        /// </summary>
        public object Delete(DeleteFile request)
        {
            return Post(request);
        }


        /// <summary>
        /// Adds directories and single files to the archive at the resolved FileName. All paths are
        /// resolved first; then each directory's matching files are added using SearchPattern and
        /// IncludeSubdirectories, and finally the single files that exist are added in one call.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(Zip request)
        {
            var timer = new Stopwatch();
            timer.Start();
            var response = RalmeNex.Rpc.Response.Start<ZipResponse>(request, ZipResponse.Create);
            string archivePath = string.Empty;

            try
            {
     
                archivePath = ResolvePath(request.FileName);
                _log.IfDebug(_ => _.DebugFormat("Zip: Changed archive path: [{0}] --> [{1}]", request.FileName, archivePath));

                request.AuditActivityAsync("Zipping [{0}] directories and [{1}] individual files to archive [{2}].", request.Directories.Length, request.Files.Length, archivePath);

                var directoryPaths = new List<string>();
                var filePaths = new List<string>();

                foreach (var d in request.Directories)
                {
                    var newpath = ResolvePath(d);
                    directoryPaths.Add(newpath);
                    _log.IfDebug(_ => _.DebugFormat("Zip: Changed directory path: [{0}] --> [{1}]", d, newpath));
                }

                foreach (var f in request.Files)
                {
                    var newpath = ResolvePath(f);
                    filePaths.Add(newpath);
                    _log.IfDebug(_ => _.DebugFormat("Zip: Changed file path: [{0}] --> [{1}]", f, newpath));
                }


                // AddFiles is called on the archive path string, once per directory.
                foreach (var directory in directoryPaths)
                {                   
                    archivePath.AddFiles(directory, request.SearchPattern, request.IncludeSubdirectories);
                }

                // Only existing files are collected, so a missing file is dropped without failing
                // the request; if none exist, AddFiles is not called for single files.
                var fileInfos = new List<FileInfo>();
                foreach (var file in filePaths)
                {
                    var fi = new FileInfo(file);
                    if (fi.Exists)
                        fileInfos.Add(fi);
                }
                if (fileInfos.Count > 0)
                    archivePath.AddFiles(fileInfos);

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Zipping [{0}] directories and [{1}] individual files to archive [{2}] failed: {3}", request.Directories.Length, request.Files.Length, archivePath, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Extracts the whole archive into the extraction directory with the framework's ZipFile,
        /// which creates that directory if needed and throws if a file it would write already
        /// exists; such an error comes back in the response.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(Unzip request)
        {
            // Built by a lambda instead of a Create method; the lambda ignores its argument.
            var response = RalmeNex.Rpc.Response.Start<UnzipResponse>(request, context => new UnzipResponse());
            string archivePath = string.Empty;
            string extractionPath = string.Empty;
            try
            {
                archivePath = ResolvePath(request.ArchivePath);
                extractionPath = ResolvePath(request.ExtractionPath);
                _log.IfDebug(_ => _.DebugFormat("Unzip: Changed archive path: [{0}] --> [{1}]", request.ArchivePath, archivePath));
                _log.IfDebug(_ => _.DebugFormat("Unzip: Changed extraction path: [{0}] --> [{1}]", request.ExtractionPath, extractionPath));

                request.AuditActivityAsync("Unzipping [{0}] to [{1}].", archivePath, extractionPath);

                System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, extractionPath);

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Unzipping [{0}] to [{1}] failed: {2}.", archivePath, extractionPath, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Deletes the files directly inside the resolved directory and, only when
        /// IncludeSubdirectories is set, every subdirectory with its contents; otherwise nested
        /// files stay. A missing directory is not thrown as an error.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(ClearDirectory request)
        {
            var response = RalmeNex.Rpc.Response.Start<ClearDirectoryResponse>(request, ClearDirectoryResponse.Create);
            string path = string.Empty;
            try
            {
                path = ResolvePath(request.Path);
                _log.IfDebug(_ => _.DebugFormat("ClearDirectory: Changed path: [{0}] --> [{1}]", request.Path, path));

                request.AuditActivityAsync("Clearing directory [{0}] of files{1}.", path, request.IncludeSubdirectories ? " and subdirectories": " only");
            
                var d = new DirectoryInfo(path);
                if (d.Exists)
                {
                    // The file list is taken once, before deleting, so a file added during the
                    // loop is not removed.
                    var files = d.GetFiles();                    
                    _log.IfDebug(_ => _.DebugFormat("ClearDirectory: Deleting [{0}] files.", files.Length)); 
                    foreach (var f in files)
                    {
                        f.Delete();
                    }

                    if (request.IncludeSubdirectories)
                    {
                        var subdirectories = d.GetDirectories();
                        _log.IfDebug(_ => _.DebugFormat("ClearDirectory: Deleting [{0}] subdirectories.", subdirectories.Length)); 
                        foreach (var sd in subdirectories)
                        {
                            // Delete(true) removes each subdirectory recursively; a failure stops
                            // the loop with an exception, and deletions already made stay done.
                            sd.Delete(true);
                        }
                    }
                    else
                    {
                        _log.IfDebug("ClearDirectory: subdirectories not deleted, by request.");
                    }
                }
                else
                {
                    ((ServiceStack.ServiceInterface.ServiceModel.ResponseStatus)response.ProcessStatus).Message = string.Format("Unable to clear directory: [{0}]; directory not found.", path);
                    // The message set on the status just above is logged, and the response then
                    // ends through the same End() call as a successful clear.
                    if (_log.IsInfoEnabled) _log.Info(response.ResponseStatus.Message);
                }

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Clearing directory [{0}] failed: {1}.", path, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Creates the resolved directory and any missing parents; an existing directory is left as
        /// it is and the call still ends normally.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(EnsurePathExists request)
        {
            var response = RalmeNex.Rpc.Response.Start<EnsurePathExistsResponse>(request, EnsurePathExistsResponse.Create);
            string path = string.Empty;
            try
            {
                path = ResolvePath(request.Path);
                _log.IfDebug(_ => _.DebugFormat("EnsurePathExists: Changed path: [{0}] --> [{1}]", request.Path, path));

                request.AuditActivityAsync("Ensuring directory path exists [{0}].", path);

                var directoryInfo = new DirectoryInfo(path);
                Directory.CreateDirectory(path);

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Ensuring directory path exists  [{0}] failed: {1}.", path, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Builds a path for the request's transfer context, using the named listener context or
        /// else the default one for its TransferTemporaryFolder, creates that directory and returns
        /// the path.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(GetPath request)
        {
            var response = RalmeNex.Rpc.Response.Start<GetPathResponse>(request, GetPathResponse.Create);
            string path = string.Empty;

            try
            {
                // Called only to fill _listenerConfig, which the next line reads.
                getListenerConfiguration();

                ContextV2ConfigurationElement contextConfig = _listenerConfig.Contexts.GetContext(request.TransferContext.Context);
                if (contextConfig == null)
                {
                    contextConfig = _listenerConfig.Contexts.GetDefaultContext();
                }

                // The context's temporary folder name is passed in; GetFileSet passes null in the
                // same position.
                path = RalmeNex.Transfer.FileServer.Utilities.GetPath(request, request.TransferContext.Context, contextConfig.TransferTemporaryFolder);

                var directoryInfo = new DirectoryInfo(path);
                // The directory exists by the time the path is returned.
                Directory.CreateDirectory(path);
                response.Path = path;
                response.End();
            }
            catch (Exception ex)
            {
                // This handler audits only on failure; a successful call leaves no audit entry.
                request.AuditActivityAsync("Get path with path context [{0}] failed: {1}.", request.PathContext, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns metadata for the resolved directory, filtered by separate file and directory
        /// search patterns, down to the requested depth.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(DirectoryListing request)
        {
            var response = RalmeNex.Rpc.Response.Start<DirectoryListingResponse>(request, DirectoryListingResponse.Create);
            string path = string.Empty;
            try
            {
                path = ResolvePath(request.Path);
                _log.IfDebug(_ => _.DebugFormat("DirectoryListing: Changed path: [{0}] --> [{1}]", request.Path, path));

                request.AuditActivityAsync("Retrieving directory listing [{0}].", path);

                // Depth goes into a local because a property cannot be passed by ref; whatever
                // value GetDirectoryMetadata leaves there is returned as the response Depth.
                var depth = request.Depth;
                response.Listing = DirectoryMetadata.GetDirectoryMetadata(path, request.FileSearchPattern, request.DirSearchPattern, ref depth);
                response.Depth = depth;
                response.End();
              
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Retrieving directory listing [{0}] failed: {1}.", path, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Copies one existing file to CopyPath, honoring Overwrite; a missing source is thrown as
        /// FileNotFoundException and returned as an error.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(CopyFile request)
        {
            var response = RalmeNex.Rpc.Response.Start<CopyFileResponse>(request, CopyFileResponse.Create);
            string filePath = string.Empty;
            string copyPath = string.Empty;
            try
            {
                filePath = ResolvePath(request.FilePath);
                _log.IfDebug(_ => _.DebugFormat("CopyFile: Changed file path: [{0}] --> [{1}]", request.FilePath, filePath));
                copyPath = ResolvePath(request.CopyPath);
                _log.IfDebug(_ => _.DebugFormat("CopyFile: Changed copy path: [{0}] --> [{1}]", request.CopyPath, copyPath));

                request.AuditActivityAsync("Copying file [{0}] to [{1}].", filePath, copyPath);

                var fi = new FileInfo(filePath);
                if (fi.Exists)
                {
                    // CopyPath counts as a file path when it has an extension and as a directory
                    // otherwise. Example: copying data.txt to out\report.csv writes that file,
                    // while out\archive gives out\archive\data.txt. The test reads only the text,
                    // so a directory whose name contains a dot is taken as a file name.
                    if (Path.HasExtension(copyPath))
                    {
                        fi.CopyTo(copyPath, request.Overwrite);
                    }
                    else 
                    {
                        // The target directory is not created here, so CopyTo needs it to exist
                        // already.
                        fi.CopyTo(Path.Combine(copyPath, fi.Name), request.Overwrite);
                    }
                }
                else
                {
                    throw new FileNotFoundException("File not found.", filePath);
                }
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("Retrieving directory listing [{0}] failed: {1}.", filePath, ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Finishes a set of transferred files for a context: a file sitting in the context's
        /// temporary folder is moved up one level, and the final locations are passed together to
        /// the control-file handler. With no listener configuration or no contexts, nothing is
        /// processed and the response still ends normally.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(TransferComplete request)
        {
            var response = RalmeNex.Rpc.Response.Start<TransferCompleteResponse>(request, TransferCompleteResponse.Create);
            try
            {
                //resolve listener context
                getListenerConfiguration();
                if ((_listenerConfig != null) && (_listenerConfig.Contexts != null))
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Transfer Complete Received with context: [{0}]", request.TransferContext.Context);
                    }
                    // An unknown context name falls back to the default context; the error branch
                    // below runs only when that is missing too.
                    ContextV2ConfigurationElement contextConfig = _listenerConfig.Contexts.GetContext(request.TransferContext.Context);
                    if (contextConfig == null)
                    {
                        contextConfig = _listenerConfig.Contexts.GetDefaultContext();
                    }

                    // Built before the null check, so when no context is found the handler is
                    // still called, with an empty list.
                    var controlFile = new ControlFileTransferStatus(contextConfig);
                    var transferStatusList = new List<TransferStatus>();
                    if (contextConfig != null)
                    {
                        foreach (var f in request.Files)
                        {
                            var filePath = ResolvePath(f);
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Received TransferComplete for file: [{0}] using context: [{1}]", filePath, contextConfig.Key);
                            }                        

                            //if the file was transferred to a temporary folder(.tmp)
                            //and is to be moved to the final destination, do it here, otherwise process as normal.
                            FileInfo file = null;
                            // A file counts as temporary only when its immediate parent
                            // directory's name equals TransferTemporaryFolder; string.Equals
                            // compares ordinally, so case matters.
                            if (!string.IsNullOrEmpty(contextConfig.TransferTemporaryFolder))
                            {
                                DirectoryInfo directory = Directory.GetParent(filePath);                            
                                if ((directory != null) && (directory.Name.Equals(contextConfig.TransferTemporaryFolder)))
                                {
                                    // The file keeps its name and moves to the parent of the
                                    // temporary folder. Example: with TransferTemporaryFolder
                                    // "tmp", in\tmp\a.dat becomes in\a.dat.
                                    var newFilePath = Path.Combine(directory.Parent.FullName, Path.GetFileName(filePath));
                                    if (_log.IsDebugEnabled)
                                    {
                                        _log.DebugFormat("Received TransferComplete moving file from: [{0}] to: [{1}] ", filePath, newFilePath);
                                    }
                                    // A file of the same name from an earlier transfer is replaced.
                                    File.Delete(newFilePath);
                                    // File.Delete does nothing when the target is absent, so this
                                    // move runs the same way for first-time names and for
                                    // replacements.
                                    File.Move(filePath, newFilePath);
                                    file = new FileInfo(newFilePath);
                                }
                            }
                            else
                            {
                                file = new FileInfo(filePath);
                            }
                            // Covers a configured temporary folder that the file was not in: the
                            // file keeps its resolved path.
                            if (file == null)
                            {
                                file = new FileInfo(filePath);
                            }
                            // Every listed file yields a Transferred status at its final location.
                            transferStatusList.Add(new TransferStatus(file, file.Name, TransferState.Transferred));
                        }
                    }
                    else
                    {
                        if (_log.IsErrorEnabled)
                        {
                            _log.ErrorFormat("System misconfigured, could not find a configuration context for reqeust with context: [{0}].", request.Context);
                        }
                    }

                    controlFile.TransferComplete(transferStatusList);
                }

                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("TransferFileComplete failed: {0}.", ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }

        /// <summary>
        /// Finds files for a transfer context with a FileSetBuilder. The listener, a context (named
        /// or default) and a file set config must all be present, each absence throwing a
        /// TransferException; the request's own config takes precedence over the context's.
        /// </summary>
        [ServiceStack.ServiceInterface.ClientCanSwapTemplates]
        public object Post(GetFileSet request)
        {
            var response = RalmeNex.Rpc.Response.Start<GetFileSetResponse>(request, GetFileSetResponse.Create);
            try
            {
                // Set before any checks; FindFiles replaces it only when it succeeds.
                response.Files = new List<RalmeNex.Transfer.FileMetadata>();
                
                FileSetBuilder fsb = new FileSetBuilder();
                ListenerV2ConfigurationElement listenerConfig = getListenerConfiguration();
                if (listenerConfig == null)
                {
                    throw new TransferException(@"System not configure properly. Missing Listener Configuration.");
                }
                ContextV2ConfigurationElement contextConfig = listenerConfig.Contexts.GetContext(request.TransferContext.Context);
                if (contextConfig == null)
                {
                    contextConfig = listenerConfig.Contexts.GetDefaultContext();
                }
                if (contextConfig == null)
                {
                    throw new TransferException(@"System not configure properly. Missing listener context.");
                }

                if ((request.Config == null) && (contextConfig.FileSetConfig == null))
                {
                    throw new TransferException(@"System not configure properly. Request Fileset config and Context Fileset config are both missing.");
                }
                FileSetBuilderConfig config = null;
                if (request.Config != null)
                {
                    config = request.Config;
                }
                else
                {
                    config = new FileSetBuilderConfig(contextConfig.FileSetConfig);
                }


                // The base path comes from a throwaway GetPath request whose PathContext is built
                // from the context's Major and Minor values, with null passed where GetPath passes
                // a temporary folder name.
                var getPath = new GetPath();
                getPath.PathContext = RalmeNex.Transfer.FileServer.Utilities.BuildPathContext(request.TransferContext.Major, request.TransferContext.Minor);
                string basePath = RalmeNex.Transfer.FileServer.Utilities.GetPath(getPath, request.TransferContext.Context, null);
                response.Files = fsb.FindFiles(config, basePath);
                response.End();
            }
            catch (Exception ex)
            {
                request.AuditActivityAsync("TransferFileComplete failed: {0}.", ex);
                _log.Error(ex);
                response.End(ex);
            }
            return response;
        }


        /// <summary>
        /// Every handler sends client paths through this before touching the disk; it forwards to
        /// the shared FileServer utility and is static, so it can be used without an instance.
        /// </summary>
        public static string ResolvePath(string path)
        {
            return RalmeNex.Transfer.FileServer.Utilities.ResolvePath(path);
        }
 
        /// <summary>
        /// Returns the pieces that lie between pairs of '%' characters: after splitting on '%',
        /// outside text lands at even indexes and enclosed text at odd ones. Example: "a%X%b%Y%"
        /// becomes " a%X%b%Y%", splits into [" a", "X", "b", "Y", ""], and yields ["X", "Y"]. With
        /// an odd count of '%', the text after the last one is returned as a final token.
        /// </summary>
        private static string[] getRemainingTokens(string s)
        {
            s = " " + s;
            string[] parsedTokens = s.Split(new char[] { '%' });
            List<string> remainingTokens = new List<string>();
            for (int i = 1; i < parsedTokens.Length; i += 2)
            {
                remainingTokens.Add(parsedTokens[i]);
            }
            return remainingTokens.ToArray();
        }


        /// <summary>
        /// Setups the protobuf serializers.
        /// </summary>
        /// <param name="compile">if set to <c>true</c> [compile].</param>
        public static void SetupProtobufSerializers(bool compile)
        {
            // The flag is set before any registration, so later calls only log; a call that throws
            // partway also leaves it set, and later calls skip the registration.
            if (_log.IsDebugEnabled)            
            {
                _log.DebugFormat("Setting up Protobuf Serializers. Already run? [{0}]", _serializersInitialized);
            }
            if (!_serializersInitialized)
            {
                _serializersInitialized = true;
                // The shared setup runs first, before the types of this service are added.
                Utilities.SetupProtobufSerializers(false);

                // TransferContext is added to the default model as a type in its own right.
                Utilities.addTypeToProtobufModel(RuntimeTypeModel.Default, typeof(TransferContext));

                // Each request type becomes a subtype of TransferContextRequest under its own
                // ProtoBufKey; the debug listing below prints each subtype's FieldNumber beside
                // its type name.
                var requestType = RuntimeTypeModel.Default[typeof(TransferContextRequest)];
                Utilities.TryAddSubType(requestType, AppendToFile.ProtoBufKey, typeof(AppendToFile));
                Utilities.TryAddSubType(requestType, DeleteFile.ProtoBufKey, typeof(DeleteFile));
                Utilities.TryAddSubType(requestType, FileMetadata.ProtoBufKey, typeof(FileMetadata));
                Utilities.TryAddSubType(requestType, ForwardFile.ProtoBufKey, typeof(ForwardFile)); 
                Utilities.TryAddSubType(requestType, MaxRequestLength.ProtoBufKey, typeof(MaxRequestLength));
                Utilities.TryAddSubType(requestType, GetPath.ProtoBufKey, typeof(GetPath));
                Utilities.TryAddSubType(requestType, CopyFile.ProtoBufKey, typeof(CopyFile));
                Utilities.TryAddSubType(requestType, TransferComplete.ProtoBufKey, typeof(TransferComplete));
                Utilities.TryAddSubType(requestType, DirectoryListing.ProtoBufKey, typeof(DirectoryListing));                
                Utilities.TryAddSubType(requestType, GetFileSet.ProtoBufKey, typeof(GetFileSet));
                Utilities.TryAddSubType(requestType, Zip.ProtoBufKey, typeof(Zip));
                Utilities.TryAddSubType(requestType, Unzip.ProtoBufKey, typeof(Unzip));
                Utilities.TryAddSubType(requestType, ClearDirectory.ProtoBufKey, typeof(ClearDirectory));
                Utilities.TryAddSubType(requestType, EnsurePathExists.ProtoBufKey, typeof(EnsurePathExists));
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Request [{0}]", requestType.Type.Name);
                    foreach (SubType subtype in requestType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", subtype.FieldNumber, subtype.DerivedType.Type.Name);
                    }
                }

                // TransferContextRequest is itself registered under AuditableRequest, so each
                // concrete request sits two levels below AuditableRequest.
                var authenticableType = RuntimeTypeModel.Default[typeof(RalmeNex.Rpc.AuditableRequest)];
                Utilities.TryAddSubType(authenticableType, TransferContextRequest.ProtoBufKey, typeof(TransferContextRequest));
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Request [{0}]", authenticableType.Type.Name);
                    foreach (SubType subtype in requestType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", subtype.FieldNumber, subtype.DerivedType.Type.Name);
                    }
                }

                // Each response type becomes a subtype of Response under its ProtoBufKey,
                // mirroring the request registrations above.
                var responseType = RuntimeTypeModel.Default[typeof(RalmeNex.Rpc.Response)];
                Utilities.TryAddSubType(responseType, AppendToFileResponse.ProtoBufKey, typeof(AppendToFileResponse));
                Utilities.TryAddSubType(responseType, DeleteFileResponse.ProtoBufKey, typeof(DeleteFileResponse));
                Utilities.TryAddSubType(responseType, FileMetadataResponse.ProtoBufKey, typeof(FileMetadataResponse));
                Utilities.TryAddSubType(responseType, ForwardFileResponse.ProtoBufKey, typeof(ForwardFileResponse));
                Utilities.TryAddSubType(responseType, MaxRequestLengthResponse.ProtoBufKey, typeof(MaxRequestLengthResponse));
                Utilities.TryAddSubType(responseType, GetPathResponse.ProtoBufKey, typeof(GetPathResponse));
                Utilities.TryAddSubType(responseType, CopyFileResponse.ProtoBufKey, typeof(CopyFileResponse));
                Utilities.TryAddSubType(responseType, TransferCompleteResponse.ProtoBufKey, typeof(TransferCompleteResponse));
                Utilities.TryAddSubType(responseType, DirectoryListingResponse.ProtoBufKey, typeof(DirectoryListingResponse));
                Utilities.TryAddSubType(responseType, GetFileSetResponse.ProtoBufKey, typeof(GetFileSetResponse));
                Utilities.TryAddSubType(responseType, ZipResponse.ProtoBufKey, typeof(ZipResponse));
                Utilities.TryAddSubType(responseType, UnzipResponse.ProtoBufKey, typeof(UnzipResponse));
                Utilities.TryAddSubType(responseType, ClearDirectoryResponse.ProtoBufKey, typeof(ClearDirectoryResponse));
                Utilities.TryAddSubType(responseType, EnsurePathExistsResponse.ProtoBufKey, typeof(EnsurePathExistsResponse));
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Response [{0}]", responseType.Type.Name);
                    foreach (SubType subtype in responseType.GetSubtypes())
                    {
                        _log.DebugFormat(" - SubType #[{0}] name[{1}]", subtype.FieldNumber, subtype.DerivedType.Type.Name);
                    }                    
                }

                // Compilation, when asked for, runs only after every subtype above is in the
                // model.
                if (compile)
                {
                    RuntimeTypeModel.Default.CompileInPlace();
                }
            }
        }
    }
}
