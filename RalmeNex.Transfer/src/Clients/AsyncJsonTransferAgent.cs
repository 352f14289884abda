/*
 * Wraps each file-server operation as an awaitable call over a ServiceStack JSON client. Each
 * method builds a request DTO, stamps it with the agent's Context and ActionId, and posts it
 * through the callback-based PostAsync. A TaskCompletionSource turns the success and error
 * callbacks into a Task the method awaits. A reply whose ResponseStatus.ErrorCode is anything but
 * "0" is raised as an Exception carrying the server's message. GetFileSetAsync and
 * TransferCompleteAsync are not served by this agent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServiceStack.ServiceClient.Web;
using RalmeNex.Transfer.Chunky;
using RalmeNex.Transfer.FileServer.Dto;

namespace RalmeNex.Transfer.Clients
{
	public class AsyncJsonTransferAgent : JsonServiceClient, IAuditingAsyncTransferAgent
	{
		/// <summary>
		/// Value handed back without a request only while _maxRequestLengthPulled is true;
		/// otherwise GetMaxRequestLengthAsync asks the server.
		/// </summary>
		private long _maxRequestLength = 4096;
		/// <summary>
		/// Checked first in GetMaxRequestLengthAsync; while false, every call makes a round trip to
		/// the server.
		/// </summary>
		private bool _maxRequestLengthPulled = false;

		public AsyncJsonTransferAgent(string url) : base(url) { }
		public AsyncJsonTransferAgent(string syncReplyBaseUri, string asyncOneWayBaseUri) : base(syncReplyBaseUri, asyncOneWayBaseUri) { }

		/// <summary>
		/// Context and ActionId are copied into every request built below, so set them before
		/// calling; a later change affects only later requests.
		/// </summary>
		public string Context { get; set; }
		public string ActionId { get; set; }

		/// <summary>
		/// Sends buffer as one chunk written at offset in fileName; overwrite, state and length go
		/// to the server unchanged, and the task completes only when the server's ErrorCode is "0".
		/// </summary>
		public async Task AppendChunkAsync(string fileName, byte[] buffer, long offset, bool overwrite, ChunkStates state, long length)
		{
			// Exactly one of the two callbacks below completes this source, which is what lets the
			// method await a callback-style call.
			TaskCompletionSource<AppendToFileResponse> tcs = new TaskCompletionSource<AppendToFileResponse>();
			{
				var request = new AppendToFile();
				request.FilePath = fileName;
				request.Chunk = buffer;
				request.Offset = offset;
				request.Overwrite = overwrite;
				request.Context = this.Context;
				request.ActionId = this.ActionId;
				request.ChunkState = state;
				request.Length = length;

				// PostAsync returns at once; the lambdas run when the reply or a transport error
				// arrives.
				this.PostAsync(request,
					(response) =>
					{
						tcs.SetResult(response);
					},
					(response, ex) =>
					{
						tcs.SetException(ex);
					});

				// Awaiting rethrows the exception set by the error callback, so transport failures
				// leave the method here.
				await tcs.Task;

				if (tcs.Task.IsFaulted)
				{
					throw tcs.Task.Exception;
				}
				else if (tcs.Task.IsCanceled)
				{
					throw new TaskCanceledException();
				}
				else if (tcs.Task.IsCompleted)
				{
					var response = tcs.Task.Result;
					if (response != null)
					{
						// Server-side failures arrive as a normal reply, so the ErrorCode string
						// is compared; a null response skips this check.
						if (!response.ResponseStatus.ErrorCode.Equals("0"))
						{
							throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns whether the server reported ErrorCode "0" for deleting fileName.
		/// </summary>
		public async Task<bool> DeleteFileAsync(string fileName)
		{
			TaskCompletionSource<DeleteFileResponse> tcs = new TaskCompletionSource<DeleteFileResponse>();
			{
				var request = new DeleteFile();
				request.FilePath = fileName;
				request.Context = this.Context;
				request.ActionId = this.ActionId;

				this.PostAsync(request,
					(response) =>
					{
						tcs.SetResult(response);
					},
					(response, ex) =>
					{
						tcs.SetException(ex);
					});

				await tcs.Task;

				if (tcs.Task.IsFaulted)
				{
					throw tcs.Task.Exception;
				}
				else if (tcs.Task.IsCanceled)
				{
					throw new TaskCanceledException();
				}
				else if (tcs.Task.IsCompleted)
				{
					var response = tcs.Task.Result;
					if (response != null)
					{
						if (!response.ResponseStatus.ErrorCode.Equals("0"))
						{
							throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
						}
					}
				}

				// A code other than "0" has already thrown above, so reaching this line yields
				// true.
				return (tcs.Task.Result.ResponseStatus.ErrorCode.Equals("0"));
			}
		}

		/// <summary>
		/// Requests up to bufferSize bytes of fileName starting at offset and returns the server's
		/// Chunk array as given.
		/// </summary>
		public async Task<byte[]> DownloadChunkAsync(string fileName, long offset, int bufferSize)
		{
			TaskCompletionSource<ForwardFileResponse> tcs = new TaskCompletionSource<ForwardFileResponse>();
			{
				var request = new ForwardFile();
				request.FilePath = fileName;
				request.Offset = offset;
				request.ChunkSize = bufferSize;
				request.Context = this.Context;
				request.ActionId = this.ActionId;

				this.PostAsync(request,
					(response) =>
					{
						tcs.SetResult(response);
					},
					(response, ex) =>
					{
						tcs.SetException(ex);
					});

				await tcs.Task;

				if (tcs.Task.IsFaulted)
				{
					throw tcs.Task.Exception;
				}
				else if (tcs.Task.IsCanceled)
				{
					throw new TaskCanceledException();
				}
				else if (tcs.Task.IsCompleted)
				{
					var response = tcs.Task.Result;
					if (response != null)
					{
						if (!response.ResponseStatus.ErrorCode.Equals("0"))
						{
							throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
						}
					}
				}

				return tcs.Task.Result.Chunk;
			}
		}

		/// <summary>
		/// Asks for the file's metadata, with a checksum computed by the server only when
		/// includeChecksum is true, and returns the reply's Metadata.
		/// </summary>
		public async Task<FileMetadata> GetFileMetadataAsync(string fileName, bool includeChecksum)
		{
			TaskCompletionSource<FileMetadataResponse> tcs = new TaskCompletionSource<FileMetadataResponse>();
			{
				var request = new FileServer.Dto.FileMetadata();
				request.FilePath = fileName;
				request.IncludeChecksum = includeChecksum;
				request.Context = this.Context;
				request.ActionId = this.ActionId;

				this.PostAsync(request,
					(response) =>
					{
						tcs.SetResult(response);
					},
					(response, ex) =>
					{
						tcs.SetException(ex);
					});

				await tcs.Task;

				if (tcs.Task.IsFaulted)
				{
					throw tcs.Task.Exception;
				}
				else if (tcs.Task.IsCanceled)
				{
					throw new TaskCanceledException();
				}
				else if (tcs.Task.IsCompleted)
				{
					var response = tcs.Task.Result;
					if (response != null)
					{
						if (!response.ResponseStatus.ErrorCode.Equals("0"))
						{
							throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
						}
					}
				}

				return tcs.Task.Result.Metadata;
			}
		}

		/// <summary>
		/// Not async, so the NotSupportedException is thrown straight to the caller rather than
		/// through a returned Task.
		/// </summary>
		public Task<List<FileMetadata>> GetFileSetAsync(FileServer.FileSetBuilderConfig config, TransferContext transferContext)
		{
			throw new NotSupportedException();
		}

		public async Task<Int64> GetMaxRequestLengthAsync()
		{
			if (_maxRequestLengthPulled)
			{
				return _maxRequestLength;
			}
			else
			{
				TaskCompletionSource<MaxRequestLengthResponse> tcs = new TaskCompletionSource<MaxRequestLengthResponse>();
				{
					var request = new MaxRequestLength();
					request.Context = this.Context;
					request.ActionId = this.ActionId;

					this.PostAsync(request,
						(response) =>
						{
							tcs.SetResult(response);
						},
						(response, ex) =>
						{
							tcs.SetException(ex);
						});

					await tcs.Task;

					if (tcs.Task.IsFaulted)
					{
						throw tcs.Task.Exception;
					}
					else if (tcs.Task.IsCanceled)
					{
						throw new TaskCanceledException();
					}
					else if (tcs.Task.IsCompleted)
					{
						var response = tcs.Task.Result;
						if (response != null)
						{
							if (!response.ResponseStatus.ErrorCode.Equals("0"))
							{
								throw new Exception(string.Format("From agent: {0}", response.ResponseStatus.Message));
							}
						}
					}

					// The fetched value is returned without being stored in _maxRequestLength or
					// setting the flag.
					return tcs.Task.Result.MaxRequestLength;
				}
			}
		}

		/// <summary>
		/// Throws synchronously, the same way GetFileSetAsync does.
		/// </summary>
		public Task<bool> TransferCompleteAsync(List<string> files)
		{
			throw new NotSupportedException();
		}
	}
}
