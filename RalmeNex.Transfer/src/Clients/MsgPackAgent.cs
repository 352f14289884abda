/*
 * Issues blocking MsgPack requests for the same file operations: append, delete, download chunk,
 * metadata and maximum request length. These requests carry no context fields, and results are
 * judged by whether ResponseStatus.ErrorCode equals the string "0". The class also implements
 * ITransferStatusHandler by passing each notification on to an optional handler.
 */
namespace RalmeNex.Transfer.Clients
{
    using RalmeNex.Core.Exceptions;
    using ServiceStack.Plugins.MsgPack;

    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Collections.Generic;
    using RalmeNex.Transfer.Chunky;

    using FsDto = Transfer.FileServer.Dto;

    public class MsgPackAgent : MsgPackServiceClient, ITransferAgent, ITransferStatusHandler
    {
        /// <summary>
        /// Set only by the two-argument URL constructor; with the other constructors it stays null
        /// and status notifications are dropped.
        /// </summary>
        private ITransferStatusHandler _statusHandler;

        private long _maxRequestLength = 4096;
        private bool _maxRequestLengthPulled = false;

        public MsgPackAgent(string url)
            : base(url)
        {
        }

        public MsgPackAgent(string url, ITransferStatusHandler statusHandler)
            : base(url)
        {
            _statusHandler = statusHandler;
        }

        public MsgPackAgent(string syncReplyBaseUri, string asyncOneWayBaseUri)
            : base(syncReplyBaseUri, asyncOneWayBaseUri)
        {
        }

        public long DeploymentId { get; set; }

        public short ActionNumber { get; set; }

        /// <summary>
        /// Any error code other than "0" throws with the server's message; the reply is otherwise
        /// ignored.
        /// </summary>
        public void AppendChunk(string fileName, byte[] buffer, long offset, bool overwrite)
        {
            var req = new FsDto.AppendToFile { FilePath = fileName, Chunk = buffer, Offset = offset, Overwrite = overwrite };

            var resp = Post<FsDto.AppendToFileResponse>(req);

            if (resp.ResponseStatus.ErrorCode != "0")
                throw new System.Exception(resp.ResponseStatus.Message);
        }

        public bool DeleteFile(string fileName)
        {
            var req = new FsDto.DeleteFile { FilePath = fileName };

            // Sent as an HTTP DELETE, unlike the other calls; a failure is reported by returning
            // false rather than throwing.
            var resp = Delete<FsDto.DeleteFileResponse>(req);

            return resp.ResponseStatus.ErrorCode == "0";
        }

        public byte[] DownloadChunk(string fileName, long offset, int bufferSize)
        {
            var req = new FsDto.ForwardFile { FilePath = fileName, ChunkSize = bufferSize, Offset = offset };

            var resp = Post<FsDto.ForwardFileResponse>(req);

            if (resp.ResponseStatus.ErrorCode == "0")
            {
                return resp.Chunk;
            }
            else
            {
                throw new System.Exception(resp.ResponseStatus.Message);
            }
        }

        public FileMetadata GetFileMetadata(string fileName, bool includeChecksum)
        {
            var req = new FsDto.FileMetadata { FilePath = fileName, IncludeChecksum = includeChecksum };

            var resp = Post<FsDto.FileMetadataResponse>(req);

            if (resp.ResponseStatus.ErrorCode == "0")
            {
                return resp.Metadata;
            }
            else
            {
                throw new System.Exception(resp.ResponseStatus.Message);
            }
        }

        /// <summary>
        /// Fetched on first read and kept after a success, so later reads need no round trip. A
        /// failure leaves the flag false, so the next read asks again, and the initial 4096 is
        /// never returned.
        /// </summary>
        public long MaxRequestLength
        {
            get
            {
                if (!_maxRequestLengthPulled)
                {
                    var req = new FsDto.MaxRequestLength();

                    var resp = Post<FsDto.MaxRequestLengthResponse>(req);

                    if (resp.ResponseStatus.ErrorCode == "0")
                    {
                        _maxRequestLength = resp.MaxRequestLength;
                        _maxRequestLengthPulled = true;
                    }
                    else
                    {
                        _maxRequestLengthPulled = false;
                        throw new System.Exception(resp.ResponseStatus.Message);
                    }
                }

                return _maxRequestLength;
            }
        }

        /// <summary>
        /// This and the three members below forward to the status handler when one was supplied,
        /// and do nothing otherwise.
        /// </summary>
        public void ProgressChanged(int progressPercentage, TransferStatus status)
        {
            if (_statusHandler != null) _statusHandler.ProgressChanged(progressPercentage, status);
        }

        public void TransferComplete(List<TransferStatus> status)
        {
            if (_statusHandler != null) _statusHandler.TransferComplete(status);
        }

        public void TransferStarted(TransferStatus status)
        {
            if (_statusHandler != null) _statusHandler.TransferStarted(status);
        }

        public void FileTransferComplete(TransferStatus status)
        {
            if (_statusHandler != null) _statusHandler.FileTransferComplete(status);
        }
    }
}
