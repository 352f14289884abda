/*
 * Sends file-transfer requests to a remote file server over ServiceStack's MsgPack service client:
 * appending and downloading chunks, deleting files, reading file metadata and querying the
 * server's maximum request length. Each async method builds a request DTO and hands it to the
 * callback-based PostAsync. A TaskCompletionSource turns the success and error callbacks into an
 * awaitable task. Every reply is then checked the same way: an error code other than "0" becomes
 * an exception carrying the server's message. The maximum request length is cached in two fields
 * shared by the synchronous property and the async method. Progress reports are forwarded to an
 * optional handler.
 */
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer;
using RalmeNex.Transfer.FileServer.Dto;
using ServiceStack.ServiceClient.Web;
using System;
using System.Threading.Tasks;
using ServiceStack.Plugins.MsgPack;


namespace RalmeNex.Transfer.Clients
{
    /// <summary>
    /// The MsgPack protocol agent had issues and was abandoned in favor of Protobuf
    /// </summary>
    [Obsolete("The MsgPack protocol agent had issues and was abandoned in favor of Protobuf")]
    public class AsyncMsgPackAgent : MsgPackServiceClient, IAsyncTransferAgent, IProgress<TransferStatus>
    {
        /// <summary>
        /// Optional progress sink, assigned only by the constructor that takes a handler; when it
        /// is null, Report does nothing.
        /// </summary>
        private IProgress<TransferStatus> _statusHandler;

        /// <summary>
        /// Default value returned until a successful server query replaces it.
        /// </summary>
        private long _maxRequestLength = 4096;
        /// <summary>
        /// Becomes true only when the MaxRequestLength property gets error code "0". Once it is
        /// true, both the property and GetMaxRequestLengthAsync return the cached value without
        /// sending a request.
        /// </summary>
        private bool _maxRequestLengthPulled = false;

        public AsyncMsgPackAgent(string url) : base(url) { }
        public AsyncMsgPackAgent(string url, IProgress<TransferStatus> statusHandler) : base(url) { _statusHandler = statusHandler; }
        /// <summary>
        /// Passes separate base URIs for request-reply calls and one-way calls to the base client;
        /// no progress handler is set here.
        /// </summary>
        public AsyncMsgPackAgent(string syncReplyBaseUri, string asyncOneWayBaseUri) : base(syncReplyBaseUri, asyncOneWayBaseUri) { }

        public long DeploymentId { get; set; }

        public short ActionNumber { get; set; }

        /// <summary>
        /// Writes one chunk at the given offset with the overwrite flag and chunk state, and
        /// completes without a value when the server reports code "0".
        /// </summary>
        public async Task AppendChunkAsync(string fileName, byte[] buffer, long offset, bool overwrite, ChunkStates state, long length)
        {
            var tcs = new TaskCompletionSource<AppendToFileResponse>();
            var request = new AppendToFile
                            {
                                FilePath = fileName,
                                Chunk = buffer,
                                Offset = offset,
                                Overwrite = overwrite,
                                ChunkState = state,
                                Length = length
                            };

            // The success callback completes the task with the response, and the error callback
            // faults it with the exception, so the await below resumes in both cases.
            PostAsync(request, response => tcs.SetResult(response), (response, e) => tcs.SetException(e));
            // Awaiting a faulted task rethrows its exception at this point, before the status
            // checks that follow.
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;

                if (response != null)
                {
                    // Success is signalled only by the error code string "0"; any other code,
                    // including an empty one, becomes an exception with the server's message. A
                    // null response passes these checks without an exception.
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception($"From agent: {response.ResponseStatus.Message}");
                    }
                }
            }
        }

        public async Task<bool> DeleteFileAsync(string fileName)
        {
            var tcs = new TaskCompletionSource<DeleteFileResponse>();
            var request = new DeleteFile
            {
                FilePath = fileName
            };
            PostAsync(request, response => tcs.SetResult(response), (response, e) => tcs.SetException(e));
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;

                if (response != null)
                {
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception($"From agent: {response.ResponseStatus.Message}");
                    }
                }
            }

            // A non-null response that reaches this line already had code "0", so the method
            // returns true.
            return tcs.Task.Result.ResponseStatus.ErrorCode.Equals("0");
        }


        /// <summary>
        /// Asks the server for up to bufferSize bytes of the file starting at offset, and returns
        /// the Chunk bytes from the reply.
        /// </summary>
        public async Task<byte[]> DownloadChunkAsync(string fileName, long offset, int bufferSize)
        {
            var tcs = new TaskCompletionSource<ForwardFileResponse>();
            var request = new ForwardFile
            {
                FilePath = fileName,
                Offset = offset,
                ChunkSize = bufferSize
            };
            
            PostAsync(request, response => tcs.SetResult(response), (response, e) => tcs.SetException(e));
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;

                if (response != null)
                {
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception($"From agent: {response.ResponseStatus.Message}");
                    }
                }
            }
            
            return tcs.Task.Result.Chunk;
        }

        public async Task<FileMetadata> GetFileMetadataAsync(string fileName, bool includeChecksum)
        {
            var tcs = new TaskCompletionSource<FileMetadataResponse>();
            // The request DTO shares its name with the FileMetadata return type, so it is written
            // with its namespace to tell the two apart.
            var request = new FileServer.Dto.FileMetadata()
            {
                FilePath = fileName,
                IncludeChecksum = includeChecksum
            };
            PostAsync(request, response => tcs.SetResult(response), (response, e) => tcs.SetException(e));
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;

                if (response != null)
                {
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception($"From agent: {response.ResponseStatus.Message}");
                    }
                }
            }

            return tcs.Task.Result.Metadata;
        }

        /// <summary>
        /// On a cache hit it returns at once. Otherwise it queries the server, but it does not
        /// store the result or set the pulled flag, so each uncached call sends a new request.
        /// </summary>
        public async Task<long> GetMaxRequestLengthAsync()
        {
            if (_maxRequestLengthPulled)
            {
                return _maxRequestLength;
            }

            var tcs = new TaskCompletionSource<MaxRequestLengthResponse>();
            var request = new MaxRequestLength();

            PostAsync(request, response => tcs.SetResult(response), (response, e) => tcs.SetException(e));
            await tcs.Task;

            if (tcs.Task.IsFaulted)
            {
                throw tcs.Task.Exception;
            }

            if (tcs.Task.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            if (tcs.Task.IsCompleted)
            {
                var response = tcs.Task.Result;

                if (response != null)
                {
                    if (!response.ResponseStatus.ErrorCode.Equals("0"))
                    {
                        throw new Exception($"From agent: {response.ResponseStatus.Message}");
                    }
                }
            }

            return tcs.Task.Result.MaxRequestLength;
        }

        /// <summary>
        /// Blocks on a synchronous Post on first access and caches the server value on success.
        /// </summary>
        public long MaxRequestLength
        {
            get
            {
                if(!_maxRequestLengthPulled)
                {
                    var req = new MaxRequestLength();
                    var resp = Post(req);

                    if(resp.ResponseStatus.ErrorCode == "0")
                    {
                        _maxRequestLength = resp.MaxRequestLength;
                        _maxRequestLengthPulled = true;
                    }
                    else
                    {
                        // Keeps the flag false so that the next read queries the server again
                        // instead of serving the default 4096.
                        _maxRequestLengthPulled = false;
                        throw new Exception(resp.ResponseStatus.Message);
                    }
                }

                return _maxRequestLength;
            }
        }

        /// <summary>
        /// Implements IProgress so that callers can report transfer status through this agent to
        /// the handler given at construction.
        /// </summary>
        public void Report(TransferStatus status)
        {
            _statusHandler?.Report(status);
        }
    }
}
