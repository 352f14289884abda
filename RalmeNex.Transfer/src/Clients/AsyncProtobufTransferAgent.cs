/*
 * Issues asynchronous file-server requests (append or download a chunk, delete, metadata, maximum
 * request length, push destination path, transfer complete, directory listing, file set) through a
 * protobuf service client. Each method builds a request stamped with Context and ActionId. It
 * bridges the callback-style PostAsync to a task through a TaskCompletionSource, rethrows faults
 * and cancellations, and turns a reply whose ProcessStatus is unsuccessful into an exception
 * prefixed "From agent:". Appending a chunk, getting the push path and completing a transfer go
 * through PostIt. PostIt may wrap the request in an encrypted envelope keyed by the peer's public
 * key hash and unwrap the reply; the other calls post directly.
 */
namespace RalmeNex.Transfer.Clients
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using RalmeNex.Transfer.Chunky;
    using RalmeNex.Transfer.FileServerV2.Dto;
    using FileMetadata = RalmeNex.Transfer.FileMetadata;
    using log4net;
    using Crypt = RalmeNex.CryptoV2;
    using RalmeNex.Rpc;
    using ServiceStack.Plugins.ProtoBuf;

    /// <summary>
    /// Every request carries the Context, ActionId and TransferContext that are set on this
    /// instance when the request is built (a file set request, the transfer context passed in).
    /// Changing them between calls affects only later requests.
    /// </summary>
    public class AsyncProtobufTransferAgent : ProtoBufServiceClient, IAuditingAsyncTransferAgent
    {
        /// <summary>
        /// One logger shared by every instance; the TransferContext setter and PostIt's error path
        /// write to it.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(AsyncProtobufTransferAgent));

        /// <summary>
        /// Value handed back by GetMaxRequestLengthAsync without a round trip, but only while
        /// _maxRequestLengthPulled is true.
        /// </summary>
        private long _maxRequestLength = 4096;
        private bool _maxRequestLengthPulled = false;
        /// <summary>
        /// Key looked up in ServiceLocator.KeySet.PeerKeys by PostIt; when it is null or not found,
        /// SecureRequest gets a null public key hash.
        /// </summary>
        private string _peerKey = null;
        private bool _sign = false;
        private TransferContext _transferContext = null;

        /// <summary>
        /// Stores the peer key that PostIt later uses to find the public key hash for securing
        /// requests.
        /// </summary>
        public AsyncProtobufTransferAgent(string url, string peerKey, bool sign)
            : base(url)
        {
            _peerKey = peerKey;
            _sign = sign;
        }

        /// <summary>
        /// Leaves the peer key null, so PostIt passes no public key hash to SecureRequest.
        /// </summary>
        public AsyncProtobufTransferAgent(string syncReplyBaseUri, string asyncOneWayBaseUri)
            : base(syncReplyBaseUri, asyncOneWayBaseUri)
        {
        }

        public string Context { get; set; }

        public TransferContext TransferContext
        {
            get { return _transferContext; }

            set
            {
                // The check skips building the message when debug logging is off; a null context
                // is logged as the text NULL.
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Setting transfer context to [{0}]", value == null ? "NULL" : value.Context);
                }

                _transferContext = value;
            }
        }

        public string ActionId { get; set; }

        /// <summary>
        /// Goes through PostIt, so the chunk may be sent encrypted; the reply body is discarded and
        /// the task only completes once the server reports success.
        /// </summary>
        public async Task AppendChunkAsync(string fileName, byte[] buffer, long offset, bool overwrite, Transfer.FileServer.Dto.ChunkStates state, long length)
        {
            var request = new AppendToFile
            {
                FilePath = fileName,
                Chunk = buffer,
                Offset = offset,
                Overwrite = overwrite,
                Context = Context,
                ActionId = ActionId,
                ChunkState = state,
                Length = length,
                TransferContext = TransferContext
            };

            // PostIt returns a task of an already completed TaskCompletionSource, so any exception
            // PostIt raises surfaces at the await below.
            var t = this.PostIt<AppendToFileResponse>(request);

            await t;

            if (t.IsFaulted)
            {
                throw t.Exception;
            }

            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }
        }

        /// <summary>
        /// Returns the source already completed with the response, so callers read
        /// t.Result.Task.Result without blocking. A non-null unsuccessful response is thrown as an
        /// exception on either path; a null response is returned as is.
        /// </summary>
        private async Task<TaskCompletionSource<T>> PostIt<T>(AuditableRequest request)
            where T : Response
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();

            ReturnableRequest<Crypt.Dto.EncryptedResponse> secureRequest = null;
            string publicKeyHash = null;
            RalmeNex.Crypto.PeerCommunicationState peer = null;

            // If the peer key is unknown to the key set, publicKeyHash stays null and securing
            // still proceeds without it.
            if (_peerKey != null && RalmeNex.Crypto.ServiceLocator.KeySet.PeerKeys.TryGetValue(_peerKey, out peer))
            {
                publicKeyHash = peer.PublicKeyHash;
            }

            // The type test stops endless recursion: the inner call made with T =
            // EncryptedResponse skips this branch and posts the secured request plainly. A null
            // from SecureRequest means the original request is sent unencrypted through the else
            // branch.
            if (typeof(T) != typeof(Crypt.Dto.EncryptedResponse) && (secureRequest = Crypt.RequestProtector.SecureRequest(request, publicKeyHash)) != null)
            {
                // The inner call handles transport errors and checks the envelope's own
                // ProcessStatus before the payload is decrypted.
                var t = this.PostIt<Crypt.Dto.EncryptedResponse>(secureRequest);

                await t;

                if (t.IsFaulted)
                {
                    throw t.Exception;
                }

                if (t.IsCanceled)
                {
                    throw new TaskCanceledException();
                }

                // Unwraps the encrypted reply into the caller's response type. The cast throws if
                // the decrypted object is not a T; an unsuccessful reply throws, as an unencrypted one does.
                tcs.SetResult((T)Crypt.RequestProtector.InterpretResponse(t.Result.Task.Result));

                // Checked again because the inner call only saw the envelope's status, not that of
                // the decrypted reply.
                if (tcs.Task.Result != null && !tcs.Task.Result.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", tcs.Task.Result.ResponseStatus.Message));
                }
            }
            else
            {
                try
                {
                    // The cast to IReturn<T> is inside the try, so a request that does not
                    // implement it ends up logged and stored in tcs like any posting error.
                    this.PostAsync((ServiceStack.ServiceHost.IReturn<T>)request, (T response) => { tcs.SetResult(response); }, (T response, System.Exception e) => { tcs.SetException(e); });

                    // Awaiting a source faulted by the error callback throws here; the catch below
                    // logs the error and leaves the original exception in place.
                    await tcs.Task;
                }
                catch (System.Exception e)
                {
                    if (_log.IsErrorEnabled)
                    {
                        _log.Error("PostAsync Failed:", e);
                    }

                    // TrySetException, not SetException, because the error callback may already
                    // have faulted tcs, and setting it twice would throw.
                    tcs.TrySetException(e);
                }

                if (tcs.Task.IsFaulted)
                {
                    // Task.Exception is an AggregateException, so callers see the transport error
                    // wrapped inside one.
                    throw tcs.Task.Exception;
                }

                if (tcs.Task.IsCanceled)
                {
                    throw new TaskCanceledException();
                }

                if (tcs.Task.IsCompleted)
                {
                    T response = tcs.Task.Result;

                    if (response != null && !response.ProcessStatus.IsSuccessful)
                    {
                        throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }
            }

            return tcs;
        }

        /// <summary>
        /// Posts directly rather than through PostIt, so the delete is never encrypted.
        /// </summary>
        public async Task<bool> DeleteFileAsync(string fileName)
        {
            TaskCompletionSource<DeleteFileResponse> tcs = new TaskCompletionSource<DeleteFileResponse>();

            var request = new DeleteFile { FilePath = fileName, Context = Context, ActionId = ActionId, TransferContext = TransferContext };

            this.PostAsync(request, (DeleteFileResponse response) => { tcs.SetResult(response); }, (DeleteFileResponse response, System.Exception e) => { tcs.SetException(e); });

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
                DeleteFileResponse response = tcs.Task.Result;

                if (response != null && !response.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                }
            }

            // True only when the error code is the string "0"; an unsuccessful status has already
            // thrown above.
            return tcs.Task.Result.ResponseStatus.ErrorCode.Equals("0");
        }

        /// <summary>
        /// bufferSize is sent as ChunkSize; the result is the server's chunk bytes starting at
        /// offset.
        /// </summary>
        public async Task<byte[]> DownloadChunkAsync(string fileName, long offset, int bufferSize)
        {
            TaskCompletionSource<ForwardFileResponse> tcs = new TaskCompletionSource<ForwardFileResponse>();

            var req = new
            ForwardFile
            {
                FilePath = fileName,
                Offset = offset,
                ChunkSize = bufferSize,
                Context = Context,
                ActionId = ActionId,
                TransferContext = TransferContext
            };

            this.PostAsync(req, (ForwardFileResponse response) => { tcs.SetResult(response); }, (ForwardFileResponse response, System.Exception e) => { tcs.SetException(e); });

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
                ForwardFileResponse response = tcs.Task.Result;

                if (response != null && !response.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                }
            }

            return tcs.Task.Result.Chunk;
        }

        public async Task<FileMetadata> GetFileMetadataAsync(string fileName, bool includeChecksum)
        {
            TaskCompletionSource<FileMetadataResponse> tcs = new TaskCompletionSource<FileMetadataResponse>();

            // Fully qualified because the file's FileMetadata alias names the client-side metadata
            // type returned to callers, not this request DTO.
            var req = new RalmeNex.Transfer.FileServerV2.Dto.FileMetadata { FilePath = fileName, IncludeChecksum = includeChecksum, Context = Context, ActionId = ActionId, TransferContext = TransferContext };

            this.PostAsync(req, (FileMetadataResponse response) => { tcs.SetResult(response); }, (FileMetadataResponse response, System.Exception e) => { tcs.SetException(e); });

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
                FileMetadataResponse response = tcs.Task.Result;

                if (response != null && !response.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                }
            }

            return tcs.Task.Result.Metadata;
        }

        /// <summary>
        /// Asks the server on every call unless _maxRequestLengthPulled is already true, in which
        /// case the stored value is returned.
        /// </summary>
        public async Task<long> GetMaxRequestLengthAsync()
        {
            if (_maxRequestLengthPulled)
            {
                return _maxRequestLength;
            }

            {
                TaskCompletionSource<MaxRequestLengthResponse> tcs = new TaskCompletionSource<MaxRequestLengthResponse>();

                var req = new MaxRequestLength { Context = Context, ActionId = ActionId, TransferContext = TransferContext };

                this.PostAsync<MaxRequestLengthResponse>(req, (MaxRequestLengthResponse response) => { tcs.SetResult(response); }, (MaxRequestLengthResponse response, System.Exception e) => { tcs.SetException(e); });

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
                    MaxRequestLengthResponse response = tcs.Task.Result;

                    if (response != null && !response.ProcessStatus.IsSuccessful)
                    {
                        throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                    }
                }

                // The value comes straight from the reply; _maxRequestLength is left unchanged.
                return tcs.Task.Result.MaxRequestLength;
            }
        }

        /// <summary>
        /// Sent through PostIt, so the request may be encrypted; pathContext selects which
        /// destination path the server resolves.
        /// </summary>
        public async Task<string> GetPushDestinationPathAsync(string pathContext)
        {
            var request = new GetPath { Context = Context, ActionId = ActionId, PathContext = pathContext, TransferContext = TransferContext };

            var t = this.PostIt<GetPathResponse>(request);

            await t;

            if (t.IsFaulted)
            {
                throw t.Exception;
            }

            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            // t has completed, so both Result reads return at once with the response's Path.
            return t.Result.Task.Result.Path;
        }

        /// <summary>
        /// The result is true whenever the call returns; any failure is thrown instead, so false is
        /// not produced.
        /// </summary>
        public async Task<bool> TransferCompleteAsync(List<string> files)
        {
            var request = new TransferComplete { Context = Context, ActionId = ActionId, Files = files, TransferContext = TransferContext };

            var t = this.PostIt<TransferCompleteResponse>(request);

            await t;

            if (t.IsFaulted)
            {
                throw t.Exception;
            }

            if (t.IsCanceled)
            {
                throw new TaskCanceledException();
            }

            return true;
        }

        /// <summary>
        /// directorySearchPattern is sent as DirSearchPattern; depth and both patterns are passed
        /// through unchecked.
        /// </summary>
        public async Task<DirectoryMetadata> GetDirectoryListingMetadataAsync(string path, int depth, string fileSearchPattern, string directorySearchPattern)
        {
            TaskCompletionSource<DirectoryListingResponse> tcs = new TaskCompletionSource<DirectoryListingResponse>();

            var req = new DirectoryListing { Path = path, Depth = depth, FileSearchPattern = fileSearchPattern, DirSearchPattern = directorySearchPattern, Context = Context, ActionId = ActionId, TransferContext = TransferContext };

            this.PostAsync(req, (DirectoryListingResponse response) => { tcs.SetResult(response); }, (DirectoryListingResponse response, System.Exception e) => { tcs.SetException(e); });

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
                DirectoryListingResponse response = tcs.Task.Result;

                if (response != null && !response.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                }
            }

            return tcs.Task.Result.Listing;
        }

        public async Task<List<FileMetadata>> GetFileSetAsync(Transfer.FileServer.FileSetBuilderConfig config, TransferContext transferContext)
        {
            TaskCompletionSource<GetFileSetResponse> tcs = new TaskCompletionSource<GetFileSetResponse>();

            // The request uses the transfer context passed in.
            var request = new GetFileSet { Config = config, Context = Context, ActionId = ActionId, TransferContext = transferContext };

            this.PostAsync(request, (GetFileSetResponse response) => { tcs.SetResult(response); }, (GetFileSetResponse response, System.Exception e) => { tcs.SetException(e); });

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
                GetFileSetResponse response = tcs.Task.Result;

                if (response != null && !response.ProcessStatus.IsSuccessful)
                {
                    throw new System.Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
                }
            }

            // A missing file list becomes an empty list, so callers can iterate the result without
            // a null check.
            return tcs.Task.Result.Files ?? new List<FileMetadata>();
        }

    }
}
