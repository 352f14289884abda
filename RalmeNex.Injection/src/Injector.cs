/*
 * Static facade over the script engine. The Initialize overloads gather assembly references,
 * either passed in or read from a configuration section, and all funnel into the five-argument
 * overload. That overload has ScriptHost build and compile the engine, then keeps it in the shared
 * _proxy field. GetReference first tries the normal runtime type lookup and asks the engine for
 * script-compiled types only when that fails. Set UnderIIS before calling Initialize, because its
 * value is copied to ScriptHost at initialization.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Security.Policy;

namespace RalmeNex.Injection
{
	public class Injector
	{
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Injector));
		/// <summary>
		/// Stays null until Initialize runs; while it is null, GetAssemblyInfos throws and
		/// GetReference returns null for names the runtime cannot resolve.
		/// </summary>
		private static ScriptEngine _proxy = null;
		private static bool _underIIS = false;

		public static void Initialize(string scriptPath, bool reinit, bool throwOnScripCompilerErr)
		{
			Initialize(scriptPath, reinit, throwOnScripCompilerErr, Configuration.ScriptInjectionConfigurationSection.DefaultConfigSectionName);
		}

		public static void Initialize(string scriptPath, bool reinit, bool throwOnScriptCompilerErr, string configSectionName)
		{
			string[] refs = getRefsFromConfig(configSectionName);
			Initialize(scriptPath, refs, reinit, throwOnScriptCompilerErr);
		}

		public static void Initialize(string scriptPath, bool reinit, bool throwOnScriptCompilerErr, string configSectionName, bool isolatedAppDomain)
		{
			string[] refs = getRefsFromConfig(configSectionName);
			Initialize(scriptPath, refs, reinit, throwOnScriptCompilerErr, isolatedAppDomain);
		}

		public static void Initialize(string scriptPath, IList<string> specifiedRefs, bool reinit, bool throwOnScriptCompilerErr)
		{
			Initialize(scriptPath, specifiedRefs, reinit, throwOnScriptCompilerErr, false);
		}

		public static void Initialize(string scriptPath, IList<string> specifiedRefs, bool reinit, bool throwOnScriptCompilerErr, bool isolatedAppDomain)
		{
			// This is copied first so that ScriptHost looks for host assemblies in the bin
			// subfolder when hosted under IIS.
			ScriptHost.UnderIIS = UnderIIS;
			string uri = ScriptHost.Initialize(scriptPath, specifiedRefs, reinit, throwOnScriptCompilerErr, isolatedAppDomain);
			_proxy = ScriptHost.Engine;
		}

		public static AssemblyData[] GetAssemblyInfos()
		{
			if (_proxy == null)
				throw new InvalidOperationException(Resources.NotInitialized);
			return _proxy.GetAssemblyInfos();
		}

		public static T GetReference<T>(string typeName) where T : class
		{
			return GetReference<T>(typeName, null);
		}

		public static T GetReference<T>(string typeName, object[] constructorParams) where T : class
		{
			if (string.IsNullOrEmpty(typeName))
				return null;

			// Type.GetType finds types that are already loadable in this domain. A hit is created
			// directly with Activator and the scripts are never consulted, so a script type that
			// shares a full name with such a type cannot be reached here.
			Type t = Type.GetType(typeName);
			if (t == null)
			{
				if (_proxy == null)
				{
					_log.InfoFormat("Unable to get referene to type [{0}]; binary type not found and scripting engine is not initialized.", typeName);
					return null;
				}
				// When the engine lives in an isolated AppDomain, the created object has to cross
				// the domain boundary. A type that cannot be marshaled raises
				// SerializationException, which is logged and turned into a null result.
				try
				{
					if (constructorParams == null)
						return _proxy.GetReference<T>(typeName);
					else
						return _proxy.GetReference<T>(typeName, constructorParams);
				}
				catch (System.Runtime.Serialization.SerializationException e)
				{
					_log.ErrorFormat("Failed to marshal reference!  Be sure [{0}] is serializable.  {1}", typeName, e);
					return null;
				}
			}
			else
			{
				if (constructorParams == null)
					return (T)Activator.CreateInstance(t);
				else
					return (T)Activator.CreateInstance(t, constructorParams);
			}
		}

		public static object GetReference(string typeName)
		{
			return GetReference(typeName, null);
		}

		/// <summary>
		/// Untyped twin of GetReference&lt;T&gt;: same lookup order and null cases, but it returns
		/// the object without casting it.
		/// </summary>
		public static object GetReference(string typeName, object[] constructorParams)
		{
			if (string.IsNullOrEmpty(typeName))
				return null;

			Type t = Type.GetType(typeName);
			if (t == null)
			{
				if (_proxy == null)
				{
					_log.InfoFormat("Unable to get referene to type [{0}]; binary type not found and scripting engine is not initialized.", typeName);
					return null;
				}
				try
				{
					if (constructorParams == null)
						return _proxy.GetReference(typeName);
					else
						return _proxy.GetReference(typeName, constructorParams);
				}
				catch (System.Runtime.Serialization.SerializationException e)
				{
					_log.ErrorFormat("Failed to marshal reference!  Be sure [{0}] is serializable.  {1}", typeName, e);
					return null;
				}
			}
			else
			{
				if (constructorParams == null)
					return Activator.CreateInstance(t);
				else
					return Activator.CreateInstance(t, constructorParams);
			}
		}

		public static int ScriptCount
		{
			get
			{
				if (_proxy == null) 
					return 0;
				return _proxy.Count;
			}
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

		private static string[] getRefsFromConfig(string sectionName)
		{
			List<string> refList = new List<string>();
			Configuration.ScriptInjectionConfigurationSection sect = Configuration.ScriptInjectionConfigurationSection.GetSection(sectionName);
			if (sect != null)
			{
				// Only each entry's Value is used as a reference; a missing section yields an
				// empty array rather than null.
				foreach (System.Configuration.NameValueConfigurationElement nvc in sect.References)
				{
					refList.Add(nvc.Value);
				}
			}

			return refList.ToArray();
		}
	}
}
