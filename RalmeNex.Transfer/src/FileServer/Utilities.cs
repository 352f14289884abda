using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;

using RalmeNex.Transfer.FileServer.Configuration;
using RalmeNex.Text;
using System.Collections.Concurrent;

namespace RalmeNex.Transfer.FileServer
{
    /// <summary>
    /// Provides static file management functionality.
    /// </summary>
    public static class Utilities
    {
        #region Private Declarations

        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Utilities));
        /// <summary>
        /// Keyed by context string. The first expression registered for a context stays in place.
        /// </summary>
        private static ConcurrentDictionary<String, ReplacementExpression> _replacementExpressions = new ConcurrentDictionary<string, ReplacementExpression>();

        #endregion Private Declarations

        #region Static Constructor

        /// <summary>
        /// Initializes the utilities class and attaches default path resolution mechanisms.
        /// </summary>
        static Utilities()
        {
            // Resolvers run in the order added: environment variables are expanded before relative
            // paths are resolved, so "%TEMP%\x" becomes a full path first.
            PathResolver += Environment.ExpandEnvironmentVariables;
            PathResolver += RalmeNex.Utilities.ResolveRelativePath;
        }

        #endregion Static Constructor

        #region Public Static Methods

        /// <summary>
        /// Adds a replacement expression to build source and destination paths in requests.
        /// </summary>
        /// <param name="context">The context value specifies whether the request is for
        /// a source-specific or destination-specific filesystem path.</param>
        /// <param name="expression">The tokenized formatting pattern to use when extracting
        /// path info from standard context property sources in requests.</param>
        /// <seealso cref="ContextV2ConfigurationElement"/>
        public static void AddReplacementExpression(string context, ReplacementExpression expression)
        {
            if (RalmeNex.Utilities.IsNullOrEmpty(context)) { throw new ArgumentNullException("context"); }
            if (expression == null) { throw new ArgumentNullException("expression"); }

            // TryAdd leaves an existing expression for the same context untouched. A duplicate is
            // only logged, not thrown.
            if (!_replacementExpressions.TryAdd(context, expression))
            {
                if (_log.IsErrorEnabled) { _log.ErrorFormat("Failed to add replacement expression [{0}] with context [{1}].", expression.ToString(), context); }
            }
            else
            {
                if (_log.IsDebugEnabled) { _log.DebugFormat("Added a replacement expression [{0}] with context [{1}]", expression.ToString(), context); }
            }
        }

        /// <summary>
        /// Builds a string representing the two-level context value used to select
        /// replacement expressions from the replacement expression stack.
        /// </summary>
        /// <param name="major">The major context configuration element name (ie: "Request" or "System").</param>
        /// <param name="minor">The minor context configuration element name (ie: "Path" for the Request major context)</param>
        /// <seealso cref="ReplacementExpression"/>
        /// <see cref="AddReplacementExpression"/>
        public static String BuildPathContext(String major, String minor)
        {
            // ("Request", "Path") gives "Request\Path". An empty or null major gives the minor
            // alone, e.g. "Path".
            String context = String.Format("{0}{1}{2}", major, (RalmeNex.Utilities.IsNullOrEmpty(major) ? String.Empty : "\\"), minor);
            if (_log.IsDebugEnabled) { _log.DebugFormat("Getting Push Destination Path suppling context [{0}]", context); }
            return (context);
        }

        /// <summary>
        /// Returns the path to write or read files from using any available expression from the replacement expression stack.
        /// </summary>
        public static String GetPath(Object request, String temporaryTransferFolder)
        {
            // Uses the "*" context, which falls back to the default key when nothing is registered
            // under "*".
            return (GetPath(request, "*", temporaryTransferFolder));
        }

        /// <summary>
        /// Returns the path to write or read files from for a specified context.
        /// Appends the temporaryTransferFolder to the resulting path if specified.
        /// </summary>
        /// <param name="request">Specifies the context used to discover path information (ie: a tokenized replacement value fed from the request properties).</param>
        /// <returns>The string path to read or write files from.</returns>
        /// <seealso cref="ContextV2ConfigurationElement"/>
        /// <seealso cref="AddReplacementExpression"/>
        public static String GetPath(Object request, String context, String temporaryTransferFolder)
        {
            // Retrieve the destination path token and replace it.
            ReplacementExpression replacementExpress = null;
            // Lookup order is the exact context, then the configured default key, then a built-in
            // ".\PushedFiles" expression.
            _replacementExpressions.TryGetValue(context, out replacementExpress);
            if (replacementExpress == null)
            {
                _replacementExpressions.TryGetValue(ContextV2ConfigurationElement.DefaultKey, out replacementExpress);
            }
            if (replacementExpress == null)
            {
                replacementExpress = new ReplacementExpression(@".\PushedFiles");
            }
            // Process and modify the path used to store the file.
            String path = replacementExpress.Process(request);
            if (!RalmeNex.Utilities.IsNullOrEmpty(temporaryTransferFolder))
            {
                // The temporary folder is added before resolution, so it is also expanded and
                // resolved.
                path = Path.Combine(path, temporaryTransferFolder);
            }
            path = ResolvePath(path);

            // Return the path.
            if (_log.IsDebugEnabled) _log.DebugFormat("GetPath: Changed path tokenized string: [{0}] --> [{1}]", replacementExpress.Expression, path);
            return (path);
        }
        /// <summary>
        /// Resolves a path using the delegate chain.
        /// </summary>
        /// <param name="path">The path to resolve at runtime.</param>
        /// <returns>The path with all interpolations performed by the delegate chain.</returns>
        public static string ResolvePath(string path)
        {
            // Each resolver receives the output of the one before it.
            foreach (PathResolutionHandler resolver in PathResolver.GetInvocationList())
            {
                var old = path;
                try
                { 
                    // If this resolver throws, path keeps its previous value and the remaining
                    // resolvers still run.
                    path = resolver(path);
                    if (_log.IsDebugEnabled) { _log.DebugFormat("PathResolver delegate [{0}.{1}] converted [{2}] into [{3}]", resolver.Method.DeclaringType.Name, resolver.Method.Name, old, path); }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("PathResolver delegate [{0}.{1}] failed: {2}", resolver.Method.DeclaringType.Name, resolver.Method.Name, ex);
                }
            }
            return (path);
        }
        /// <summary>
        /// Delegate signature for PathResolver mechanisms.
        /// </summary>
        /// <param name="path">The path to resolve.</param>
        /// <returns>The resolved path.</returns>
        public delegate string PathResolutionHandler(string path);

        /// <summary>
        /// Defines a file resolution mechanism.
        /// </summary>
        public static PathResolutionHandler PathResolver;

        #endregion Public Static Methods
    }

}
