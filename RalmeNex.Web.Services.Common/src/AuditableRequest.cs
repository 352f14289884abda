/*
 * Appends one-line audit records to text files, one file per request Context, inside a shared
 * audit folder. The instance overloads forward to the static ones. The format overload builds the
 * text with string.Format and drops the entry, with a logged error, if the pattern does not match
 * its arguments; it then hands off to the writer overload. The writer overload checks the static
 * Enabled switch and takes a process-wide one-slot semaphore. It then opens the context's file for
 * append, writes a line prefixed with Context, ActionId and a timestamp, and disposes the file.
 * Write failures are logged and swallowed rather than thrown.
 */
using System;
using System.IO;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.Auth;
using log4net;
using ServiceStack.Common;

namespace RalmeNex.Web.Services.Common 
{
    //----------------------------------------------------------------
    public class AuditableRequest : Request
    {
        /// <summary>
        /// Folder for audit files, shared by every instance (default "audits"). It goes through
        /// Utilities.ResolveRelativePath on each write, so a change applies from the next entry.
        /// </summary>
        public static string AuditPath
        {
            get { return _auditPath; }
            set { _auditPath = value; }
        }

        /// <summary>
        /// Process-wide switch. When false, the writer overload returns without touching the file
        /// system, though the format overload still formats the text first.
        /// </summary>
        public static bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Context { get; set; }
        public string ActionId { get; set; }

        /// <summary>
        /// Returns the static logger, which is set when the type loads; GetLogger(GetType()) runs
        /// only if that field is null.
        /// </summary>
        protected ILog Log
        {
            get
            {
                if (_log == null) {
                    _log = LogManager.GetLogger(GetType());
                }

                return _log;
            }
        }

        [NonSerialized]
        private static ILog _log = LogManager.GetLogger(typeof(AuditableRequest));

        private static string _auditPath = "audits";
        private static bool _enabled = true;
        /// <summary>
        /// One-slot semaphore that serialises every audit write in the process, across all contexts
        /// and files. WaitAsync lets a waiting call yield instead of blocking a thread.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _writeLock = new System.Threading.SemaphoreSlim(1, 1);

        //----------------------------------------------------------------
        public async void AuditActivityAsync(string format, params object[] args)
        {
            // Returns void, so the caller cannot await the write and continues as soon as the
            // static overload first yields.
            await AuditActivityAsync(this, format, args);
        }

        //----------------------------------------------------------------
        public static async System.Threading.Tasks.Task AuditActivityAsync(AuditableRequest request, string format, params object[] args)
        {
            string entry;
            try
            {
                // For example, format "{0} items for {1}" with args 3 and "north" gives "3 items
                // for north". A format using "{2}" with only two args throws FormatException,
                // which is logged, and nothing is written.
                entry = string.Format(format, args);
            }
            catch (FormatException e)
            {
                _log.ErrorFormat("Unable to format {0} audit entry for context [{1}], action [{2}]; {3}",
                    request.GetType().FullName, request.Context, request.ActionId, e);
                return;
            }
            await AuditActivityAsync(request, entry);
        }

        //----------------------------------------------------------------
        public async void AuditActivityAsync(string entry)
        {
            await AuditActivityAsync(this, entry);
        }

        //----------------------------------------------------------------
        public static async System.Threading.Tasks.Task AuditActivityAsync(AuditableRequest request, string entry)
        {
            try
            {
                if (AuditableRequest.Enabled) {
                    // Acquired before the file is opened, so two entries never have a file open at
                    // the same time. The finally releases it even when opening or writing throws.
                    await _writeLock.WaitAsync();
                    try
                    {
                        // The writer is created and disposed for each entry, which flushes and
                        // closes the file before the semaphore is released.
                        using (StreamWriter writer = getWriter(request.Context)) {
                            await TextWriter.Synchronized(writer).WriteLineAsync(formatAuditEntry(request, entry));
                        }
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for file system errors, for the DirectoryNotFoundException and
                // ArgumentException raised by the helpers below, or for a null Context rejected by
                // Path.Combine. The entry is lost and only this log line remains.
                _log.ErrorFormat("Unable to create {0} audit entry for context [{1}], action [{2}]; {3}",
                    request.GetType().FullName, request.Context, request.ActionId, e);
            }
        }

        //----------------------------------------------------------------
        private static string formatAuditEntry(AuditableRequest request, string entry)
        {
            // Produces "Context.ActionId timestamp entry". For example, Context "billing",
            // ActionId "charge" and entry "paid" give "billing.charge <dd/MM/yyyy HH:mm:ss.fff>
            // paid" in local time; the '/' in the pattern becomes the current culture's date
            // separator.
            return string.Format("{0}.{1} {2} {3}",
                        request.Context,
                        request.ActionId,
                        DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"),
                        entry);
        }

        //----------------------------------------------------------------
        private static StreamWriter getWriter(string context) 
        {
            string path = Utilities.ResolveRelativePath(_auditPath);

            // When the folder already exists, the file is opened directly with no application-root
            // check.
            if (Directory.Exists(path))
            {
                string name = context;
                // The file name is the Context itself with no extension added; File.AppendText
                // creates the file if it is missing.
                path = combineInFolder(path, name);
                return File.AppendText(path);
            }

            // create the directory
            string appRoot = Utilities.ResolveRelativePath(".");
            // Automatic creation is limited to folders whose resolved path starts with the
            // application root, compared ignoring case. A folder anywhere else must already exist,
            // or the write fails with the exception below.
            if (path.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                throw new DirectoryNotFoundException(string.Format("Directory not found: [{0}]; not automatically created because it is outside the area of this application.",
                    path));
            }

            string theName = context;
            path = combineInFolder(path, theName);
            return File.AppendText(path);
        }

        //----------------------------------------------------------------
        private static string combineInFolder(string folder, string name)
        {
            // The trailing separator makes the prefix test match whole folder names. With folder
            // C:\app\audits, a name resolving to C:\app\audits2\x fails, while "orders" resolving
            // to C:\app\audits\orders passes.
            string folderFull = Path.GetFullPath(folder);
            if (!folderFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folderFull += Path.DirectorySeparatorChar;

            string full = Path.GetFullPath(Path.Combine(folder, name));
            // A name such as "..\other", or an absolute path (which Path.Combine returns
            // unchanged), resolves outside the folder and is rejected before any file is opened.
            if (!full.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("Audit file name [{0}] does not resolve to a file inside the audit folder [{1}].",
                    name, folderFull));
            }

            return full;
        }

    }
}
