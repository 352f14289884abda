using System;
using System.Threading.Tasks;

using log4net;

using ProtoBuf;

namespace RalmeNex.Rpc
{
	/// <summary>
	/// An <see cref="AuditableRequest"/> is a base class that can be used for requests 
	/// that need to be auditable. The available methods create audit entries on behalf of
	/// inheriting types so that the audit entries are prefixed with the originator and
	/// action the request submission relates to.
	/// </summary>
	[ProtoContract]
	public class AuditableRequest : Request
	{
		[NonSerialized]
		static private ILog _log = LogManager.GetLogger(typeof (AuditableRequest));
		static private string _auditPath = "audits";
		static private bool _enabled = true;
		static private readonly System.Threading.SemaphoreSlim _auditLock = new System.Threading.SemaphoreSlim(1, 1);

		[ProtoMember(1)]
		public string Context { get; set; }
		/// <summary>
		/// AuditPath and Enabled are static, so they are shared by every request in the process.
		/// </summary>
		[ProtoMember(2)]
		public static string AuditPath
		{
			get { return _auditPath; }
			set { _auditPath = value; }
		}
		[ProtoMember(3)]
		public static bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}
		[ProtoMember(4)]
		public string ActionId { get; set; }

		protected ILog Log
		{
			get
			{
				// _log is set when the type loads, so this per-type fallback runs only if it has
				// been set to null.
				if (_log == null)
					_log = LogManager.GetLogger(GetType());
				return _log;
			}
		}

		#region Audit Activity
		/// <summary>
		/// This method is used to generate an audit entry using the attributes of this request.
		/// </summary>
		/// <param name="format">The string that is used to generate the audit entry.</param>
		/// <param name="args">The additional elements to insert into the audit entry.</param>
		public async void AuditActivityAsync(string format, params Object[] args) { await AuditActivityAsync(this, format, args); }

		/// <summary>
		/// This method is used to generate an audit entry using the attributes of the supplied <paramref name="request"/>.
		/// </summary>
		/// <param name="request">The request the audit entry relates to.</param>
		/// <param name="format">The string that is used to generate the audit entry.</param>
		/// <param name="args">The additional elements to insert into the audit entry.</param>
		public static async Task AuditActivityAsync(AuditableRequest request, string format, params Object[] args)
		{
			string entry;
			try { entry = string.Format(format, args); }
			catch (FormatException e)
			{
				_log.ErrorFormat(
					"Unable to format {0} audit entry for context [{1}], action [{2}]; {3}",
					request.GetType().FullName, request.CallingContext, request.ActionId, e);
				return;
			}
			await AuditActivityAsync(request, entry);
		}
		/// <summary>
		/// This method is used to generate an audit entry using the attributes of this request
		/// and the supplied <paramref name="entry" />.
		/// </summary>
		/// <param name="entry">The <see cref="string"/> to be appended to the audit trail.</param>
		public async void AuditActivityAsync(string entry)
		{
			await AuditActivityAsync(this, entry);
		}
		/// <summary>
		/// This method is used to generate an audit entry using the attributes of the supplied 
		/// <paramref name="request" /> and <paramref name="entry" />.
		/// </summary>
		/// <param name="request">The request the audit entry relates to.</param>
		/// <param name="entry">The <see cref="string"/> to be appended to the audit trail.</param>
		public static async Task AuditActivityAsync(AuditableRequest request, string entry)
		{
			try { 
				if (Enabled)
				{
					// Each entry opens the file, appends one line and closes it again, so the file
					// is never held open between entries.
					// _auditLock lets only one call hold an audit file open at a time.
					await _auditLock.WaitAsync();
					try
					{
						using (var writer = getWriter(request.Context))
						{
							await System.IO.TextWriter.Synchronized(writer).WriteLineAsync(formatAuditEntry(request, entry));
						}
					}
					finally
					{
						_auditLock.Release();
					}
				}
			} catch(Exception e) {
				_log.ErrorFormat(
					"Unable to create {0} audit entry for context [{1}], action [{2}]; {3}", 
					request.GetType().FullName, request.CallingContext, request.ActionId, e);
			}
		}

		#region Helper Methods
		private static string formatAuditEntry(AuditableRequest request, string entry)
		{
			// The line reads "calling-context.action timestamp entry", with local time to the
			// millisecond.
			return string.Format("{0}.{1} {2} {3}",
				request.CallingContext, request.ActionId,
				DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"),
				entry);
		}

		private static System.IO.StreamWriter getWriter(string context)
		{
			var directoryPath =  Utilities.ResolveRelativePath(_auditPath);
			if (System.IO.Directory.Exists(directoryPath))
			{
				// The context is used as the file name as it stands, with no extension added.
				var fileName = context;
				var filePath = resolveAuditFilePath(directoryPath, fileName);
				return System.IO.File.AppendText(filePath);
			}

			// Given that we want to reduce the chance of infrastructure disaster, we'll only
			// create the "audits" directory automatically when the resolved path is not outside
			// of the application hierarchy [i.e. somebody is mis-configuring the configuration].
			var cwd = Utilities.ResolveRelativePath(".");
			// The folder is created only when its resolved path starts with the application path;
			// anywhere else the caller must create it beforehand.
			if (directoryPath.StartsWith(cwd, StringComparison.OrdinalIgnoreCase))
			{
				// Auto-Create directories if under CWD.
				System.IO.Directory.CreateDirectory(directoryPath);
			}
			else
			{
				// Otherwise throw an exception as to reduce the likelihood of a disk filling
				// catastrophe.
				throw new System.IO.DirectoryNotFoundException(string.Format(
					"Directory not found: [{0}]; not automatically created " +
					"because it is outside the area of this application.",
					directoryPath));
			}

			{
				var fileName = context;
				var filePath = resolveAuditFilePath(directoryPath, fileName);
				return System.IO.File.AppendText(filePath);
			}
		}

		private static string resolveAuditFilePath(string directoryPath, string fileName)
		{
			var baseFull = System.IO.Path.GetFullPath(directoryPath);
			var separator = System.IO.Path.DirectorySeparatorChar.ToString();
			// The trailing separator stops a sibling folder that shares the prefix, such as
			// "audits2" beside "audits", from passing the check.
			if (!baseFull.EndsWith(separator, StringComparison.Ordinal))
				baseFull += separator;
			// GetFullPath collapses ".." segments, so a context such as "../x" resolves outside
			// the folder and fails the prefix check.
			var filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, fileName));
			if (!filePath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException(string.Format(
					"Audit file for context [{0}] is outside the audit directory [{1}].",
					fileName, baseFull));
			return filePath;
		}
		#endregion
		#endregion
	}

}
