/*
 * Turns the service executable's command-line switches into one action plus install settings: a
 * start mode, a service account, a prompt flag and two optional config file paths. Switches are
 * matched case-insensitively in order, so a later switch of the same kind overrides an earlier
 * one. Anything the switch table doesn't match goes to the overridable OnProcessArg. Install and
 * uninstall also fill PList with the arguments for the install step. With no arguments, or none
 * that picks an action, the result falls back to Help, or to Configure when a prompt switch was
 * given.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;

namespace RalmeNex.Services
{
	#region Argument Class(es)
	public class Args
	{
		/// <summary>
		/// Unknown is only a parsing state; the constructor always replaces it, so it is never the
		/// final Action.
		/// </summary>
		public enum ConsoleAction
		{
			Unknown = 0,
			Install = 1,
			Uninstall = 2,
			Execute = 3,
			Help = 4,
			Configure = 5
		}

		/// <summary>
		/// Install arguments: the executing assembly's path, followed by "/u" for uninstall; each
		/// install or uninstall switch appends again.
		/// </summary>
		private List<String> pList = new List<String>();

		private ConsoleAction _action = ConsoleAction.Unknown;
		/// <summary>
		/// Defaults used when no start-mode or account switch appears.
		/// </summary>
		private ServiceStartMode _startMode = ServiceStartMode.Manual;
		private ServiceAccount _account = ServiceAccount.LocalSystem;

		private Boolean _prompt = false;

		private Boolean _serviceConfigFileSupplied = false;
		private String _suppliedServiceConfigFile = null;

		private Boolean _hostedServicesConfigFileSupplied = false;
		private String _suppliedHostedServicesConfigFile = null;

		private String[] _inputs = null;

		#region Constructors
		public Args(String[] args)
		{
			_inputs = args;

			String thisAssemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

			if ((args != null) && (args.Length > 0))
			{
				foreach (String item in args)
				{
					// Lowering the case makes "-Install" and "-INSTALL" hit the same case, while
					// the original string still goes to OnProcessArg so file paths keep their
					// case.
					switch (item.ToLower())
					{
						case "-i":
						case "-install":
							_action = ConsoleAction.Install;
							pList.Add(thisAssemblyLocation);
							break;
						case "-u":
						case "-uninstall":
							_action = ConsoleAction.Uninstall;
							pList.Add(thisAssemblyLocation);
							pList.Add("/u");
							break;
						case "-p":
						case "-prompt":
							_prompt = true;
							break;
						case "-a":
						case "-autostart":
							_startMode = ServiceStartMode.Automatic;
							break;
						case "-d":
						case "-disablestart":
							_startMode = ServiceStartMode.Disabled;
							break;
						case "-m":
						case "-manualstart":
							_startMode = ServiceStartMode.Manual;
							break;
						case "-lsys":
						case "-localsystem":
							_account = ServiceAccount.LocalSystem;
							break;
						case "-lsvc":
						case "-localservice":
							_account = ServiceAccount.LocalService;
							break;
						case "-nsvc":
						case "-networkservice":
							_account = ServiceAccount.NetworkService;
							break;
						case "-user":
							_account = ServiceAccount.User;
							break;
						case "-c":
						case "-console":
							_action = ConsoleAction.Execute;
							break;
						case "-h":
						case "-help":
						case "-?":
							_action = ConsoleAction.Help;
							break;
						default:
							OnProcessArg(item);
							break;
					}

					// Switches after a help switch are never read, and Help overwrites any earlier
					// action, so "-i -h" also ends as Help.
					if (_action == ConsoleAction.Help)
						break;
				}

				// No action switch was seen: "-p" alone yields Configure, while "-a" alone yields
				// Help.
				if (_action == ConsoleAction.Unknown)
				{
					if (_prompt)
						_action = ConsoleAction.Configure;
					else
						_action = ConsoleAction.Help;
				}
			}
			else
				_action = ConsoleAction.Help;
		}

		/// <summary>
		/// Receives each unmatched argument. Only the first service config switch and the first
		/// hosted services config switch are taken; repeats and unknown arguments are ignored
		/// without error. Derived classes can override this to take extra switches.
		/// </summary>
		protected virtual void OnProcessArg(String arg)
		{
			String tmp = null;

			if (!_serviceConfigFileSupplied)
			{
				if (arg.ToLower().StartsWith("-scf:"))
					tmp = arg.Substring(5);
				else if (arg.ToLower().StartsWith("-serviceconfigfile:"))
					tmp = arg.Substring(19);

                // The flag means the switch was seen. The path is only stored when File.Exists
                // finds it, so a missing file leaves SuppliedServiceConfigFile null while
                // ServiceConfigFileSupplied is true.
                _serviceConfigFileSupplied = (tmp != null);

                if (_serviceConfigFileSupplied)
				{
                    if (File.Exists(tmp))
                    {
                        _suppliedServiceConfigFile = tmp;
                        // Returning skips the hosted-services check for this argument; when the
                        // file is missing control falls through, but a service config switch can't
                        // match the hosted prefixes.
                        return;
                    }
				}
			}

			tmp = null;

			if (!_hostedServicesConfigFileSupplied)
			{
				if (arg.ToLower().StartsWith("-hscf:"))
					tmp = arg.Substring(6);
				else if (arg.ToLower().StartsWith("-hostedservicesconfigfile:"))
					tmp = arg.Substring(26);

                // Same rule as above: "-hscf:" is 6 characters, "-hostedservicesconfigfile:" is
                // 26, and the path is kept only if the file exists.
                _hostedServicesConfigFileSupplied = (tmp != null);

                if (_hostedServicesConfigFileSupplied)
				{
                    if (File.Exists(tmp))
                        _suppliedHostedServicesConfigFile = tmp;
				}
			}
		}
		#endregion

		#region Properties
		public ServiceStartMode StartMode
		{
			get { return _startMode; }
		}

		public ServiceAccount Account
		{
			get { return _account; }
		}

		public ConsoleAction Action
		{
			get { return _action; }
		}

		public Boolean Prompt
		{
			get { return _prompt; }
		}

		public Boolean ServiceConfigFileSupplied
		{
			get { return _serviceConfigFileSupplied; }
		}

		public String SuppliedServiceConfigFile
		{
			get { return _suppliedServiceConfigFile; }
		}

		public Boolean HostedServicesConfigFileSupplied
		{
			get { return _hostedServicesConfigFileSupplied; }
		}

		public String SuppliedHostedServicesConfigFile
		{
			get { return _suppliedHostedServicesConfigFile; }
		}
		#endregion

		public List<String> PList
		{
			get { return pList; }
		}

		#region Overrides
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();

			// Lists the raw inputs first, then the parsed result; the "Provision" line reports
			// Prompt.
			builder.AppendLine(String.Format("Created from parameters: [{0}]", String.Join(", ", _inputs)));
			builder.AppendLine();
			builder.AppendLine(String.Format("Action: [{0}]", Action.ToString()));
			builder.AppendLine(String.Format("Provision: [{0}]", Prompt));
			builder.AppendLine(String.Format("Service config supplied: [{0}]", ServiceConfigFileSupplied));

			if (ServiceConfigFileSupplied)
				builder.AppendLine(String.Format("Server config file: [{0}]", SuppliedServiceConfigFile));

			builder.AppendLine(String.Format("Hosted services config supplied: [{0}]", HostedServicesConfigFileSupplied));

			if (HostedServicesConfigFileSupplied)
				builder.AppendLine(String.Format("Hosted services config file: [{0}]", SuppliedHostedServicesConfigFile));

			return builder.ToString();
		}
		#endregion
	}
	#endregion
}
