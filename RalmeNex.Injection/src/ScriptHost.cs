/*
 * Owns the single script engine for the process. Initialize decides whether a new engine is
 * needed, prepares the scripts directory and optionally a separate AppDomain, and creates the
 * engine there or locally. It then passes the engine the managed assemblies found in the host's
 * base or bin directory. The engine, its domain and its URI are kept in static fields and reused
 * until reinit is requested. Host assemblies are told apart from native binaries by reading their
 * PE headers instead of loading them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalmeNex.Injection.Configuration;
using System.Reflection;

namespace RalmeNex.Injection
{
	/// <summary>
	/// Responsible for handling the loading and hosting of the scripting engine...
	/// </summary>
	public static class ScriptHost
	{
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ScriptHost));

		private static ScriptEngine _instance = null;
		private static AppDomain _scriptDomain = null;
		private static bool _underIIS = false;
		
		private static string THIS_ASSEMBLY = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
		private static string _uri = null;

		public static ScriptEngine Engine
		{
			get 
			{
				return _instance;
			}
		}
		
		public static string Initialize(string scriptPath, IList<string> specifiedRefs, bool reinit, bool throwOnScriptCompilerErr)
		{
			return Initialize(scriptPath, specifiedRefs, reinit, throwOnScriptCompilerErr, false);
		}

		public static string Initialize(string scriptPath, IList<string> specifiedRefs, bool reinit, bool throwOnScriptCompilerErr, bool isolatedAppDomain)
		{
			// Without reinit, a second call returns the URI of the existing engine and ignores all
			// of its arguments.
			if (_instance == null || reinit)
			{
				scriptPath = initScriptDomain(scriptPath, isolatedAppDomain);
				if (isolatedAppDomain)
				{
					Type t = typeof(ScriptEngine);
					string ass = Assembly.GetAssembly(t).Location;
					// Creates the engine inside the new domain from this assembly's file on disk.
					// What comes back is a proxy, so every engine call, including compilation,
					// runs in that domain.
					_instance = (ScriptEngine)_scriptDomain.CreateInstanceFromAndUnwrap(ass, t.ToString());
				}
				else
				{
					_instance = new ScriptEngine();
				}

				// Host references are gathered in the calling domain and handed to the engine as
				// full paths.
				_uri = _instance.Initialize(scriptPath, getHostRefs(), specifiedRefs, throwOnScriptCompilerErr);
			}

			return _uri;
		}

		public static bool UnderIIS
		{
			get
			{
				return _underIIS;
			}
			set
			{
				_underIIS = value;
			}
		}

		#region "Helpers"
		private static List<string> getHostRefs()
		{
			string path = AppDomain.CurrentDomain.BaseDirectory;
			if (_underIIS) // if it's a web application the references are in the bin directory
				path = Path.Combine(path, "bin");
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Getting host reference assembly names from [{0}]...", path);
			DirectoryInfo dir = new DirectoryInfo(path);

			List<FileInfo> assemblyFiles = new List<FileInfo>();
			assemblyFiles.AddRange(dir.GetFiles("*.dll"));
			assemblyFiles.AddRange(dir.GetFiles("*.exe"));

			List<string> hostRefs = new List<string>();

			foreach (FileInfo fi in assemblyFiles)
			{
				try
				{
					// this one only works for .NET assemblies...
					if (isManagedAssembly(fi.FullName))
						hostRefs.Add(fi.FullName);
				}
				catch (Exception e)
				{
					if (_log.IsDebugEnabled)
					{
						_log.DebugFormat("Not loading file [{0}] into scriping domain, it probably isn't a .NET assembly: {1}", fi.FullName, e);
					}
				}
			}
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Put [{0}] host reference assembly names in the list.", hostRefs.Count);
			return hostRefs;
		}

		/// <summary>
		/// Walks the PE headers: the value at offset 0x3C points to the PE signature, the COFF
		/// header follows it, and the optional header's magic selects the 32-bit or 64-bit layout
		/// of its data directory table. The file counts as managed when data directory entry 14,
		/// the CLR runtime header, has a nonzero address. Any read error returns false.
		/// </summary>
		private static bool isManagedAssembly(string fileName)
		{
			Stream fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			try
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
				fs.Position = 0x3C;
				uint headeroffset = br.ReadUInt32();
				fs.Position = headeroffset;

				UInt32 headerSignature = br.ReadUInt32();
				UInt16 reqMachineType = br.ReadUInt16();
				UInt16 numberSections = br.ReadUInt16();
				UInt32 ignore = br.ReadUInt32();
				UInt32 symbolTableOffset = br.ReadUInt32();
				UInt32 symbolTableEntries = br.ReadUInt32();
				UInt16 optionalHeaderSize = br.ReadUInt16();
				UInt16 flags = br.ReadUInt16();
				long optionalHeaderPos = fs.Position;
				UInt16 optionalHeaderMagic = br.ReadUInt16();
				int clrHeaderOffsetInOptionalHeader = 0x60;
				if (optionalHeaderMagic == 0x20B)
				{
					// 64 Bit offset
					clrHeaderOffsetInOptionalHeader = 0x70;
				}
				fs.Position = optionalHeaderPos;
				
				UInt32 [] virtualAddress = new uint[16];
				UInt32 [] size = new uint[16];
				UInt16 position = Convert.ToUInt16(Convert.ToUInt16(fs.Position) + clrHeaderOffsetInOptionalHeader);
				fs.Position = position;

				for (int i = 0; i < 15; i++)
				{
					virtualAddress[i] = br.ReadUInt32();
					size[i] = br.ReadUInt32();
				}

				if (virtualAddress[14] == 0)
				{
					fs.Close();
					return false;
				}
				
				fs.Close();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				fs.Close();
			}

		}
		
		private static string initScriptDomain(string scriptsPath, bool isolated)
		{
			// On reinit, the previous script domain, and any engine created in it, is unloaded
			// before anything new is built.
			if (_scriptDomain != null)
				AppDomain.Unload(_scriptDomain);

			// An empty path falls back to the relative folder "scripts", resolved against the
			// process's current directory.
			if (string.IsNullOrEmpty(scriptsPath))
			{
				scriptsPath = ScriptEngine.DEFAULT_SCRIPTS_PATH;
				_log.InfoFormat("No scripts path specified; using default path instead [{0}].", scriptsPath);
			}

			DirectoryInfo di = new DirectoryInfo(scriptsPath);
			if (!di.Exists)
			{
				_log.InfoFormat("Scripts path not found: [{0}]; creating empty directory.", di.FullName);
				di.Create();
			}

			if (isolated)
			{
				AppDomainSetup ads = new AppDomainSetup();
				ads.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory; // probably BIN
				// Probing paths are relative to ApplicationBase and only the folder's name is
				// given, so the scripts folder is probed as a subfolder of the base directory.
				ads.PrivateBinPath = di.Name; // path to our scripts
				ads.ApplicationName = ScriptEngine.SCRIPT_DOMAINNAME;
				// Shadow copying is enabled for the scripts directory, so assemblies loaded from
				// it are copied before they are loaded.
				ads.ShadowCopyFiles = "true";
				ads.ShadowCopyDirectories = di.FullName;

				_scriptDomain = AppDomain.CreateDomain(ScriptEngine.SCRIPT_DOMAINNAME, null, ads);
			}
			return scriptsPath;
		}

		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("Assembly resolver needed for [{0}].", args.Name);
			}
			
			return Assembly.Load(args.Name);
		}

		#endregion
	}
}
