/*
 * Compiles each *.cs file in a scripts directory into its own in-memory assembly, then creates
 * instances of the public types in those assemblies by full type name. Initialize stores the
 * directory and the reference lists, compiles all scripts, and finally publishes the engine over
 * an IPC remoting channel, returning its URI. The engine can run inside a separate AppDomain, so
 * it derives from MarshalByRefObject and disables lease expiry. Every later lookup reads the
 * _assemblies dictionary built during compilation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Reflection;
using System.IO;
using System.Security.Policy;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;

namespace RalmeNex.Injection
{
	/// <summary>
	/// Implements the scripting engine.  CAN BE INSTANTIATED IN AN APPDOMAIN OTHER THAN THE HOST APP'S!
	/// </summary>
	public class ScriptEngine : MarshalByRefObject
	{
		public static readonly string IPC_PORT_NAME = "scriptinjection";
		public static readonly string URI = "ScriptEngine";
		public static readonly string DEFAULT_SCRIPTS_PATH = "scripts";
		public static readonly string SCRIPT_DOMAINNAME = "ScriptInjection";
		/// <summary>
		/// Framework assemblies that are passed to every compilation; getSpecifiedRefs places them
		/// ahead of the caller-supplied references.
		/// </summary>
		public static readonly string[] DEFAULT_REFERENCES = { "System.dll", "System.Data.dll", 
                                                               "System.Xml.dll", "System.Configuration.dll" }; 

		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ScriptEngine));

		/// <summary>
		/// Maps the full file path of each script that compiled successfully to its assembly; it
		/// stays null until initScripts has run.
		/// </summary>
		private Dictionary<string, Assembly> _assemblies = null;		
		private List<string> _hostRefs = null;
		private List<string> _specifiedRefs = null;
		private string _scriptsPath = null;
		private bool _throwOnScriptCompilerErr = false;

		#region MarshalByRefObject
		public override object InitializeLifetimeService()
		{
			return null; // this means that your proxy will never expire due to timeout.
		}
		#endregion

		public string Initialize(string scriptsDir, IList<string> hostRefs, IList<string> specifiedRefs, bool throwOnScripCompilerErr)
		{
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Initializing script engine in dir [{0}], with [{1}] host refs and [{2}] specified refs.", scriptsDir, hostRefs.Count, specifiedRefs.Count);

			_scriptsPath = scriptsDir;
			_specifiedRefs = getSpecifiedRefs(specifiedRefs);
			_hostRefs = new List<string>(hostRefs);
			_throwOnScriptCompilerErr = throwOnScripCompilerErr;

			// Compilation reads the fields set above, so it must come after them. A nonexistent
			// scripts directory throws DirectoryNotFoundException from here. With
			// throwOnScripCompilerErr set, the first failing script aborts initialization before
			// remoting is set up.
			initScripts();

			string uri = initRemoting();
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Script engine initialized on URI: [{0}]", uri);
			return uri;
		}

		#region "Public Interface"
		public int Count
		{
			get
			{
				if (_assemblies == null)
					return 0;
				return _assemblies.Count;
			}
		}

		public AssemblyData[] GetAssemblyInfos()
		{
			// Lists every assembly loaded into the engine's AppDomain that is not from the GAC.
			// Each one is labeled with the path of the script it came from when its full name
			// matches a compiled assembly, and "binary" otherwise.
			Assembly[] nonGacAssemblies = System.AppDomain.CurrentDomain.GetAssemblies();
			List<AssemblyData> retVal = new List<AssemblyData>();
			foreach (Assembly ga in nonGacAssemblies)
			{
				if (!ga.GlobalAssemblyCache)
				{
					// this is a non-GAC, not strong-named binary assemlby, something we could have compiled from the scripts...
					// try to find the source...
					string source = "binary"; // default to binary
					foreach (string name in _assemblies.Keys)
					{
						Assembly a = _assemblies[name];
						if (a.FullName == ga.FullName)
						{
							source = name;
							break;
						}
					}

					retVal.Add(new AssemblyData(source, ga.FullName));
				}
			}

			return retVal.ToArray();
		}

		/// <summary>
		/// Returns null when the engine is not initialized or no compiled script exports the name.
		/// Otherwise it uses the parameterless constructor and casts to T, which throws
		/// InvalidCastException if the type is not a T. The lookup time is logged at debug level.
		/// </summary>
		public T GetReference<T>(string typeName) where T : class
		{
			T t = null;
			DateTime left = System.DateTime.Now;

			if (_assemblies == null)
			{
				_log.DebugFormat("No lookup for {0} performed, are you initialized?", typeName);
			}
			else
			{
				Type type = findType(typeName);

				if (type != null)
					t = (T)Activator.CreateInstance(type);
				_log.DebugFormat("Type lookup for {0} took {1} and returned {2}", typeName, System.DateTime.Now.Subtract(left), type == null ? "[not found]" : type.FullName);
			}

			return t;
		}

		/// <summary>
		/// Same as the overload above, except that Activator picks the constructor that matches
		/// constructorParams.
		/// </summary>
		public T GetReference<T>(string typeName, object[] constructorParams) where T : class
		{
			T t = null;
			DateTime left = System.DateTime.Now;

			if (_assemblies == null)
			{
				_log.DebugFormat("No lookup for {0} performed, are you initialized?", typeName);
			}
			else
			{
				Type type = findType(typeName);

				if (type != null)
					t = (T)Activator.CreateInstance(type, constructorParams);
				_log.DebugFormat("Type lookup for {0} took {1} and returned {2}", typeName, System.DateTime.Now.Subtract(left), type == null ? "[not found]" : type.FullName);
			}

			return t;
		}

		/// <summary>
		/// Scans the public types of each compiled assembly and compares full names with an exact,
		/// case-sensitive match. The first match wins, so when two scripts export the same full
		/// name, the result depends on dictionary enumeration order.
		/// </summary>
		private Type findType(string typeName)
		{
			Type retVal = null;
			foreach (Assembly assy in _assemblies.Values)
			{
				Type[] types = assy.GetExportedTypes();
				foreach (Type type in types)
				{
					if (type.FullName.Equals(typeName))
					{
						retVal = type;
						break;
					}
				}
				if (retVal != null)
				{
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Untyped versions of the lookup, returning null in the same cases: an uninitialized
		/// engine or an unknown name.
		/// </summary>
		public object GetReference(string typeName)
		{
			DateTime left = System.DateTime.Now;
			object o = null;
			if (_assemblies == null)
			{
				_log.DebugFormat("No lookup for {0} performed, are you initialized?", typeName);
			}
			else
			{
				Type type = findType(typeName);

				if (type != null)
					o = Activator.CreateInstance(type);
				_log.DebugFormat("Type lookup for {0} took {1} and returned {2}", typeName, System.DateTime.Now.Subtract(left), type == null ? "[not found]" : type.FullName);
			}

			return o;
		}

		public object GetReference(string typeName, object[] constructorParams)
		{
			DateTime left = System.DateTime.Now;
			object o = null;
			if (_assemblies == null)
			{
				_log.DebugFormat("No lookup for {0} performed, are you initialized?", typeName);
			}
			else
			{
				Type type = findType(typeName);

				if (type != null)
					o = Activator.CreateInstance(type, constructorParams);
				_log.DebugFormat("Type lookup for {0} took {1} and returned {2}", typeName, System.DateTime.Now.Subtract(left), type == null ? "[not found]" : type.FullName);
			}

			return o;
		}
		#endregion

		/// <summary>
		/// Starts from DEFAULT_REFERENCES and appends each caller entry that is not already in the
		/// list under a case-insensitive comparison. For example, "system.dll" matches the default
		/// "System.dll" and is skipped, while "Foo.dll" is added, leaving five entries. The list
		/// grows as entries are added, so a caller entry repeated later is dropped as well.
		/// </summary>
		private List<string> getSpecifiedRefs(IEnumerable<string> specifiedRefs)
		{
			if (_log.IsDebugEnabled)
				_log.Debug("Getting specified reference assembly names...");
			List<string> refs = new List<string>();

			// move the defaults into the list...
			refs.AddRange(DEFAULT_REFERENCES);

			// avoid duplicates...
			foreach (string specRef in specifiedRefs)
			{
				if (!refs.Exists(delegate(string exists) { return specRef.Equals(exists, StringComparison.OrdinalIgnoreCase); }))
				{
					refs.Add(specRef);
				}
			}

			if (_log.IsDebugEnabled)
				_log.DebugFormat("Put [{0}] specified reference assembly names in the list.", refs.Count);
			return refs;
		}

		private void initScripts()
		{
			_assemblies = compileScripts(_scriptsPath);
		}
		
		/// <summary>
		/// Compiles each script file on its own. The assemblies built from other script files are
		/// never referenced, so a script can reach another script's types only by pulling in that
		/// file's source through //import: lines.
		/// </summary>
		private Dictionary<string, Assembly> compileScripts(string dir)
		{
			Dictionary<string, Assembly> retVal = new Dictionary<string, Assembly>();
			DirectoryInfo scripts = new DirectoryInfo(dir);
			if (scripts.Exists)
			{
				DateTime dt = DateTime.Now;
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

				// Only the top level of the directory is scanned, both here and for the .dll and
				// .exe files below.
				FileInfo[] scriptFiles = scripts.GetFiles("*.cs");

				// loop through our assemblies and get the ones that are referenceable as type Assembly
				// put these in the list of assemblies to include for evaluation of scripts...
				List<string> refAssmNames = new List<string>();
				DirectoryInfo di = new DirectoryInfo(dir);
				List<FileInfo> assemblyFiles = new List<FileInfo>();
				assemblyFiles.AddRange(di.GetFiles("*.dll"));
				assemblyFiles.AddRange(di.GetFiles("*.exe"));

				foreach (FileInfo fi in assemblyFiles)
				{
					try
					{
						// GetAssemblyName throws for files that are not managed assemblies, which
						// filters them out. Only the bare file name is kept; the /lib option set
						// below resolves it.
						AssemblyName name = AssemblyName.GetAssemblyName(fi.FullName);
						refAssmNames.Add(fi.Name);
					}
					catch (Exception ex)
					{
						if (_log.IsDebugEnabled)
						{
							_log.DebugFormat("Not referencing file [{0}], it probably isn't a .NET assembly: {1}", fi.FullName, ex);
						}
					}
				}

				if (_log.IsDebugEnabled)
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("Adding specified references from initialization for use from scripts:");
					foreach (string refDll in _specifiedRefs)
					{
						sb.AppendFormat("\t{0}{1}", refDll, Environment.NewLine);
					}

					sb.AppendLine();
					sb.AppendLine("Adding references from hosting directory for use from scripts:");
					foreach (string refDll in _hostRefs)
					{
						sb.AppendFormat("\t{0}{1}", refDll, Environment.NewLine);
					}

					sb.AppendLine();
					sb.AppendLine("Adding references from local directory for use from scripts:");
					foreach (string refDll in refAssmNames)
					{
						sb.AppendFormat("\t{0}{1}", refDll, Environment.NewLine);
					}

					_log.Debug(sb.ToString());
				}

				CSharpCodeProvider provider = new CSharpCodeProvider();

				TimeSpan addRefsSpan = DateTime.Now.Subtract(dt);
				dt = DateTime.Now;

				StringBuilder compiles = new StringBuilder();
				if (_log.IsDebugEnabled)
				{
					compiles.AppendFormat("Compiling [{0}] scripts from [{1}].{2}{2}", scriptFiles.Length, scripts.FullName, Environment.NewLine);
				}

				foreach (FileInfo script in scriptFiles)
				{
					if (_log.IsErrorEnabled) compiles.AppendFormat("\t...{0}", script.Name);
					CompilerParameters cp = new CompilerParameters();

					cp.GenerateExecutable = false;
					// Each script becomes a library that is loaded into the current AppDomain and
					// handed back through CompiledAssembly.
					cp.GenerateInMemory = true;

					//add host references
					cp.ReferencedAssemblies.AddRange(_hostRefs.ToArray());

					//add specified references
					cp.ReferencedAssemblies.AddRange(_specifiedRefs.ToArray());

					//add local dir references
					cp.ReferencedAssemblies.AddRange(refAssmNames.ToArray());

					// Puts the scripts directory and the working directory on the compiler's
					// search path, so the bare file names collected from the scripts directory
					// resolve.
					cp.CompilerOptions = string.Format("/lib:\"{0}\";.\\", di);

					// go through the file, if it contains //import: statements, add those to the list...
					string[] includedFiles = getScriptFiles(script);

					// The script and every file it imports are compiled together into a single
					// assembly.
					CompilerResults result = provider.CompileAssemblyFromFile(cp, includedFiles);
					if (result.Errors.HasErrors)
					{
						if (_log.IsErrorEnabled)
						{
							compiles.AppendFormat(" failed with [{0}] errors.{1}", result.Errors.Count, Environment.NewLine);
							foreach (CompilerError ce in result.Errors)
							{
								if (!ce.IsWarning)
								{
									compiles.AppendFormat("\t\t{5} --> ({1}) {0}  [Line: {2}, Col: {3}]{4}", 
										ce.ErrorText, ce.ErrorNumber, ce.Line, ce.Column, Environment.NewLine, ce.FileName);
								}
							}
						}
						// With throwing disabled, a failed script is only logged and left out of
						// the dictionary, so later lookups simply do not find its types.
						if (_throwOnScriptCompilerErr)
						{
							_log.Error(compiles);
							throw new Exception(string.Format("Compiler failed on file [{0}] with [{1}] errors.", script.FullName, result.Errors.Count));
						}
						else
						{
							_log.Error(compiles);
						}
					}
					else
					{
						if (_log.IsDebugEnabled)
						{
							compiles.AppendFormat(" succeeded.{0}", Environment.NewLine);
						}
						// Keyed by the full path, which GetAssemblyInfos later reports as the
						// assembly's source.
						retVal.Add(script.FullName, result.CompiledAssembly);
					}

					compiles.AppendLine();
				}

				if (_log.IsDebugEnabled)
				{
					compiles.AppendLine("All types defined in script:");
					foreach (string source in retVal.Keys)
					{
						foreach (Type type in retVal[source].GetTypes())
						{
							compiles.AppendFormat("\t{0}\n", type.FullName);
						}
					}
					compiles.AppendLine();
					compiles.AppendLine(string.Format("\t...done. Adding reference assemblies took [{0}]; compiling took [{1}].", addRefsSpan, DateTime.Now.Subtract(dt)));
					_log.Debug(compiles);
				}

			}
			else
			{
				throw new DirectoryNotFoundException();
			}
			return retVal;
		}

		private string[] getScriptFiles(FileInfo script)
		{
			return getScriptFiles(script, new List<string>());
		}

		/// <summary>
		/// Returns the script followed by its imports, depth first. Only the leading run of lines
		/// beginning with //import: (in any case) is read, and the first other line ends the scan.
		/// The text after the nine-character prefix is used as is, and a relative path is resolved
		/// against the importing file's folder. For example, "//import:util/common.cs" in
		/// scripts/main.cs gives scripts/util/common.cs. Nonexistent files, and files already seen
		/// under a case-insensitive path comparison, are skipped, which also stops import cycles.
		/// </summary>
		private string[] getScriptFiles(FileInfo script, List<string> seen)
		{
			List<string> retVal = new List<string>();
			retVal.Add(script.FullName);
			seen.Add(script.FullName);
			using (StreamReader sr = script.OpenText())
			{
				bool eof = false;
				string line = null;
				string incFile = null;
				// read lines until they don't contain //import: statements
				while (!sr.EndOfStream && !eof)
				{
					line = sr.ReadLine();
					eof = !(line.ToLower().StartsWith("//import:"));
					if (!eof)
					{
						incFile = line.Substring(9);  // our header is 9 characters long...
						if (!Path.IsPathRooted(incFile))
							incFile = Path.Combine(script.DirectoryName, incFile);

						FileInfo f = new FileInfo(incFile);
						// call recursively to get references referenced by our scripts
						if (f.Exists && !seen.Exists(delegate(string s) { return s.Equals(f.FullName, StringComparison.OrdinalIgnoreCase); }))
						{
							retVal.AddRange(getScriptFiles(f, seen));
						}
					}
				}
			}

			return retVal.ToArray();
		}

		Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			return null;
		}

		#region "Remoting Interface"

		private string initRemoting()
		{
			// The channel name gets a fresh GUID so that repeated initializations in one process
			// register distinct IPC port names.
			IpcChannel channel = new IpcChannel(string.Format("{0}-{1}", IPC_PORT_NAME, System.Guid.NewGuid().ToString()));
				ChannelServices.RegisterChannel(channel, false);

            // Publishes this instance under the fixed URI ScriptEngine and returns the URI of the
            // resulting ObjRef.
            ObjRef oblRef = RemotingServices.Marshal(this, URI);
            return oblRef.URI;
		}

		#endregion

	}
}
