/*
 * Serves, lists and stores files under a root directory named by an app setting. Each handler
 * starts a response with Response.Start, reads the root and checks that it exists, URL-decodes the
 * client-given name and passes it through ResolvePath, which rejects any path outside the root.
 * Errors are logged and handed to response.End(e) instead of being thrown, so every handler
 * returns a response object.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using ServiceStack.ServiceHost;

using RalmeNex.Rpc;
using RalmeNex.Web.Services.Common;

namespace RalmeNex.Transfer.FileServerV2.Dto
{
	/// <summary>
	/// FileName is relative to the server root and may be URL-encoded.
	/// </summary>
	[Route("/downloadfile", "POST,GET")]
	public class DownloadFile : Request, IReturn<DownloadFileResponse>
	{
		public string FileName { get; set; }

	}

	[Route("/getfilelist", "POST,GET")]
	public class GetFileList : Request, IReturn<GetFileListResponse>
	{
		/// <summary>
		/// An empty Subdirectory resolves to the root itself, which ResolvePath accepts.
		/// </summary>
		public string Subdirectory { get; set; }
		public bool IncludeChecksums { get; set; }
	}

	[Route("/uploadfile", "POST,GET")]
	public class UploadFile : Request, IReturn<UploadFileResponse>
	{
		public string FileName { get; set; }
		/// <summary>
		/// Post reads the upload from this.Request.Files[0], not from this property.
		/// </summary>
		public Stream File { get; set; }
	}

	[PrincipalDemand]
	public class HttpFileTransferService : SecuredService
	{
		/// <summary>
		/// App setting key that holds the root directory every handler works under.
		/// </summary>
		public const string FileServerPathSetting = "jaguar.fileserver.rootdir";

		private static ILog _log = LogManager.GetLogger(typeof(HttpFileTransferService));

		public object Any(DownloadFile request)
		{
			var response = RalmeNex.Rpc.Response.Start<DownloadFileResponse>(request, DownloadFileResponse.Create);
			try
			{
				var rootPath = ConfigurationManager.AppSettings[FileServerPathSetting];
				if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException(String.Format("Directory not found: [{0}]; check your [{1}] setting.", rootPath, FileServerPathSetting));

				string name = WebUtility.UrlDecode(request.FileName);
				var path = ResolvePath(rootPath, name);
				// The whole file is read into memory before it is set as the response stream.
				var memoryStream = new MemoryStream(File.ReadAllBytes(path));

				if (_log.IsDebugEnabled) _log.DebugFormat("File Size: {0}", memoryStream.Length);

				response.SetFileStream(memoryStream);

				// Only the last path component of the resolved path goes into the response
				// options.
				name = Path.GetFileName(path);
				response.SetOptions(name);

				response.End();
			}
			catch (Exception e)
			{
				_log.Error(e);
				response.End(e);
			}

			// Runs after both the success and the error path.
			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("Response {0}", response.ToString());
				_log.DebugFormat("Option1: {0}", response.Options["Content-Type"]);
				_log.DebugFormat("Option2: {0}", response.Options["Content-Disposition"]);
			}

			return response;
		}

		public object Any(GetFileList request)
		{
			var response = RalmeNex.Rpc.Response.Start<GetFileListResponse>(request, GetFileListResponse.Create);
			response.Files = new List<FileMetadata>();
			response.Directories = new List<string>();

			string rootPath, path, name;
			try
			{
				rootPath = ConfigurationManager.AppSettings[FileServerPathSetting];
				if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; check your [{1}] setting.", rootPath, FileServerPathSetting));

				name = WebUtility.UrlDecode(request.Subdirectory);
				path = ResolvePath(rootPath, name);
				_log.DebugFormat("Path: {0}", path);
				var directoryInfo = new DirectoryInfo(path);
				if (directoryInfo.Exists)
				{
					foreach (var dir in directoryInfo.GetDirectories()) { response.Directories.Add(dir.Name); }
					// Files are listed newest-created first; the ".READY" comparison is
					// case-sensitive, so a ".ready" file is still listed.
					foreach (var file in directoryInfo.GetFiles().OrderByDescending(p => p.CreationTime).ToArray())
					{
						if (file.Extension != ".READY")
						{
							var fmd = new FileMetadata(file);
							// Each checksum reads its file, so this cost grows with the size of
							// the directory.
							if (request.IncludeChecksums) fmd.Checksum = FileMetadata.DetermineChecksum(file);
							response.Files.Add(fmd);
						}
					}
				}
				else
				{
					// A missing subdirectory becomes an error response through the catch below.
					throw new DirectoryNotFoundException(String.Format("Directory not found: [{0}]", path));
				}

				response.End();
			}
			catch (Exception e)
			{
				_log.Error(e);
				response.End(e);
			}

			return response;
		}

		public object Post(UploadFile request)
		{
			var response = RalmeNex.Rpc.Response.Start<UploadFileResponse>(request, UploadFileResponse.Create);
			try
			{
				var rootPath = ConfigurationManager.AppSettings[FileServerPathSetting];
				if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; check your [{1}] setting.", rootPath, FileServerPathSetting));

				string name = WebUtility.UrlDecode(request.FileName);
				var path = ResolvePath(rootPath, name);

				if (_log.IsDebugEnabled) _log.DebugFormat("File Name: {0}", name);
				// Takes the first uploaded file only; a request with no files fails here and is
				// reported through response.End(e).
				var input = this.Request.Files[0].InputStream;
				if (_log.IsDebugEnabled) _log.DebugFormat("File Size: {0}", input.Length);
				// File.Create replaces an existing file at path, and the Seek copies the whole
				// upload even if the stream was already read.
				var output = File.Create(path);
				input.Seek(0, SeekOrigin.Begin);
				input.CopyTo(output);
				output.Close();

				response.End();
			}
			catch (Exception e)
			{
				_log.Error(e);
				response.End(e);
			}


			return response;
		}

		/// <summary>
		/// Example with root "D:\files": root becomes "D:\files\"; name "a\b.txt" gives
		/// "D:\files\a\b.txt" and passes, name "..\x" gives "D:\x" and throws
		/// UnauthorizedAccessException, and name "" gives "D:\files", which passes only through the
		/// second equality check. A rooted name replaces the root in Path.Combine and is then
		/// checked the same way, and both comparisons ignore case.
		/// </summary>
		private static string ResolvePath(string rootPath, string name)
		{
			var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var path = Path.GetFullPath(Path.Combine(rootPath, name));
			if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !String.Equals(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException(String.Format("Path is outside the file server root: [{0}]", name));
			return path;
		}
	}
}
