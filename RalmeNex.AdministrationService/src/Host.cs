/*
 * Runs the administration services inside a child AppDomain and recycles that domain when the
 * hosted side asks for it. Start creates the domain from the hosted services directory and starts
 * an AppHostHandle in it, passing _handle_TriggerUnload as its callback. That callback stops the
 * handle and arms a one-shot timer; HandleTimer then unloads the domain and waits on a pool thread
 * until no TCP listener holds the handle's HTTP port. portWatchComplete then backs up the current
 * files, promotes any patches and starts a new domain, restoring the backup if that fails. _domain
 * and _handle hold the current domain and its handle, or null between cycles.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Threading;
using RalmeNex.Administration;
using RalmeNex.GlobalResources;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System.Security.Permissions;

namespace RalmeNex.Services
{
	public class Host : MarshalByRefObject
    {
        /// <summary>
        /// App setting key read by startNewAppDomain; its value may be rooted or relative to this
        /// domain's base directory.
        /// </summary>
        public static readonly String HostedServicesPathSettingName = "jaguar.admin.servicesdir";

        private static ILog _log = LogManager.GetLogger(typeof(Host));

		/// <summary>
		/// Start times of the last two domains, shifted by trackTime and shown in the start log
		/// line.
		/// </summary>
		private DateTime _prevStartTime;
		private DateTime _lastStartTime;

		private AppDomain _domain = null;

		/// <summary>
		/// Created with no due time, so it stays idle until _handle_TriggerUnload arms it for a
		/// single shot.
		/// </summary>
		private Timer _timer = null;
		/// <summary>
		/// Counts started domains and names each one; it grows only after a start succeeds, so the
		/// first domain is AdministrationDomain-0.
		/// </summary>
		private UInt32 _cycleCount = 0;
        private Boolean _running = false;

		private AppHostHandle _handle = null;

        /// <summary>
        /// Matches watchForPortToOpen so the wait can run through BeginInvoke and the same delegate
        /// can be recovered in portWatchComplete.
        /// </summary>
        private delegate Boolean PortWaitHandler(int port, int timeoutMs);
        
        public Host()
        {
			_timer = new Timer(
				new TimerCallback(
					HandleTimer));
        }

        public void Start(Args args)
        {
            // A second Start while running does nothing; _running is set only after the domain
            // starts, so a failed start can be tried again.
            if (!_running)
            {
                trackTime();

                try
                {
                    startNewAppDomain();
                    _running = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Unable to start service!", ex);
                    throw;
                }
            }
        }

        public void Stop(Args args)
        {
            // As in a cycle, the web host and heartbeat stop, so the port is free for the domain that
            // Start makes next.
            if (_handle != null)
                _handle.Stop();

            releaseAppDomain();

            _running = false;
        }

		#region Overrides
        public override System.Object InitializeLifetimeService()
        {
            // A null lease keeps this object alive for remoting for the life of the process, so
            // the callback handed to the child domain's handle keeps reaching it.
            return null;
        }
		#endregion

        private void trackTime()
        {
            _prevStartTime = _lastStartTime;
            _lastStartTime = DateTime.Now;
        }

		/// <summary>
		/// The start, stop events in the handle are blocking, so we need to make sure this app appdomain host is not loaded
		/// after port hanging aftermath of the previously unloaded appdomain kills this new one. 
		/// </summary>
		private void portWatchComplete(IAsyncResult result)
		{
			if (_log.IsDebugEnabled)
				_log.Debug("Watching for port to close complete.");

			// Results from a delegate's BeginInvoke are AsyncResult instances, which is how the
			// waiting delegate is recovered for EndInvoke.
			AsyncResult asyncResult = (AsyncResult)result;

			PortWaitHandler method = (PortWaitHandler)asyncResult.AsyncDelegate;

			try
			{
				// True means a listener still held the port when the 2000 ms wait ran out.
				Boolean portHung = method.EndInvoke(result);

				if (!portHung)
				{
					trackTime();

					// True means the new domain started, null means no backup was made and the
					// current files were restarted, and false means an exception escaped from
					// promotion or startup.
					Boolean? cycled = performCycle();

					if (cycled == true)
					{
						if (_log.IsDebugEnabled)
                            _log.Debug("New AppDomain now in service; clearing patches directory.");

						// Patches are cleared only after a domain started on them, so a failed
						// cycle keeps them for the rollback path.
						clearDirectory(AppHostHandle.ServicesPatchesPath);
					}
					else if (cycled == false)
					{
                        if (_log.IsInfoEnabled)
                            _log.Info("Unable to bring new AppDomain into service; attempting to revert to previously running binaries.");

						reverseCycle();
					}
				}
				else
				{
					_log.Error("Unable to restart isolated AppDomain; timeout occurred while waiting for listening port to close...trying again.");
					// The domain is already unloaded, so only the port wait runs again.
					method.BeginInvoke((Int32)result.AsyncState, 2000, portWatchComplete, result.AsyncState);
				}
			}
			catch (Exception ex)
			{
				// Errors here are only logged; no further cycle is attempted.
				_log.Error("Failure while waiting for listening port to close!", ex);
			}
		}

		/// <summary>
		/// Backup must come before promotion, because promotion empties the services directory and
		/// rollback copies the backup back. Returns false only when an exception escapes, and null
		/// when no backup could be made: then the current files start again and the patches stay.
		/// </summary>
		private Boolean? performCycle()
		{
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Performing AppDomain cycle on AppDomain [{0}]", AppDomain.CurrentDomain.SetupInformation.ApplicationName);

			try
			{
				Boolean backedupCurrentServices = backupCurrentServices();

				if (backedupCurrentServices)
				{
					Boolean promotedPatches = promotePatches();

					if (promotedPatches)
						if (_log.IsDebugEnabled)
							_log.Debug("Patches were promoted.");

					// Runs even when there were no patches, so a trigger with an empty patches
					// directory just restarts the current files.
					startNewAppDomain();
				}
				else
				{
					startNewAppDomain();
					return null;
				}
			}
			catch (Exception ex)
			{
				_log.Error("Failed to start new AppDomain cycle.", ex);
				return false;
			}

			return true;
		}

		private void reverseCycle()
		{
			// A domain that failed to start still has the services' assemblies loaded; it is unloaded
			// before their files are swapped back.
			if (_domain != null)
				AppDomain.Unload(_domain);
			releaseAppDomain();

			// Empties the services directory and copies back the backup that performCycle took
			// before promotion.
			Boolean rolledBackPatches = rollbackPatches();

			if (rolledBackPatches)
			{
				try
				{
					startNewAppDomain();
				}
				catch (Exception ex)
				{
					_log.Error("Failed to start new AppDomain cycle after reverting patches.  System in unknown state.", ex);
				}
			}
			else
			{
				_log.Error("Unable to revert patches.  System in unknown state!");
			}
		}

		/// <summary>
		/// Deletes the directory and everything in it, then recreates it empty;
		/// DirectoryInfo.Delete throws if the directory does not exist.
		/// </summary>
		private void clearDirectory(DirectoryInfo dir)
		{
			dir.Delete(true);
			dir.Create();
		}

		private Boolean backupCurrentServices()
		{
			try
			{
				// An earlier backup that holds files is kept by renaming it with a 14-digit
				// local-time suffix, so each cycle's backup starts empty.
				if ((AppHostHandle.ServicesBackupPath.Exists) && (AppHostHandle.ServicesBackupPath.GetFiles().Length > 0))
				{
					DirectoryInfo oldBackup = new DirectoryInfo(AppHostHandle.ServicesBackupPath.FullName);

					oldBackup.MoveTo(
						String.Format(
							"{0}-{1}",
							oldBackup.FullName,
							DateTime.Now.ToString("yyyyMMddHHmmss")
						)
					);
				}

				AppHostHandle.ServicesBackupPath.Create();

				// Only files directly in the services directory are copied; subfolders are not
				// backed up.
				this.copyFiles(AppHostHandle.ServicesPath, AppHostHandle.ServicesBackupPath);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error("Unable to backup current services!", ex);
			}

			return false;
		}

		private void copyFiles(DirectoryInfo source, DirectoryInfo destination)
		{
			// CopyTo without overwrite throws when the target file exists, so callers empty or
			// create the destination first.
			foreach (var file in source.GetFiles())
			{
				file.CopyTo(
					Path.Combine(destination.FullName, file.Name)
				);
			}
		}

		private Boolean rollbackPatches()
		{
			try
			{
				clearDirectory(AppHostHandle.ServicesPath);
				this.copyFiles(AppHostHandle.ServicesBackupPath, AppHostHandle.ServicesPath);

				return true;
			}
			catch (Exception ex)
			{
				_log.Error("Unable to rollback patches!", ex);
			}

			return false;
		}

		private Boolean promotePatches()
		{
			// An absent or empty patches directory is not an error: false lets performCycle
			// restart the current files.
			if ((!AppHostHandle.ServicesPatchesPath.Exists) || (AppHostHandle.ServicesPatchesPath.GetFiles().Length == 0))
				return false;

			try
			{
				clearDirectory(AppHostHandle.ServicesPath);
				this.copyFiles(AppHostHandle.ServicesPatchesPath, AppHostHandle.ServicesPath);

				return true;
			}
			catch (Exception ex)
			{
				_log.Error("Unable to promote patches!", ex);
				// Rethrown so performCycle returns false and reverseCycle restores the backup over
				// a possibly half-filled directory.
				throw;
			}
		}

		/// <summary>
		/// Only drops references; the domain itself is unloaded in HandleTimer and reverseCycle.
		/// </summary>
		private void releaseAppDomain()
        {
			if (_domain != null)
            {
                _domain = null;
            }

			_handle = null;
        }

        /// <summary>
        /// Waits for the port to close, not open: it polls every 20 ms until no listener remains or
        /// timeoutMs passes, and returns true if the port is still in use. At 2000 ms that is about
        /// 100 checks.
        /// </summary>
        private Boolean watchForPortToOpen(int port, int timeoutMs)
        {
			if (_log.IsDebugEnabled)
				_log.DebugFormat("Waiting for port [{0}] to close...", port);

			DateTime endTime = DateTime.Now.Add(new TimeSpan(0, 0, 0, 0, timeoutMs));
			Boolean inUse = isPortInUse(port);

            while (inUse && (endTime > DateTime.Now))
            {
				_log.DebugFormat("Still finding a listener on port [{0}]", port);

				Thread.Sleep(20);
				inUse = isPortInUse(port);
            }

            return inUse;
        }

        private Boolean isPortInUse(int port)
        {
            Boolean inUse = false;

            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();

            // A listener on any local address with this port counts, including one from another
            // program.
            IPEndPoint[] endPoints = ipProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endPoint in endPoints)
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }

            return inUse;
        }

        private void startNewAppDomain()
        {
            releaseAppDomain();			

			Boolean logReqs = false;
			String logReqsStr = ConfigurationManager.AppSettings["jaguar.admin.logrequests"];

			// A missing or unparseable value leaves logReqs false.
			Boolean.TryParse(logReqsStr, out logReqs);

            String hostedServicesPath = ConfigurationManager.AppSettings[Host.HostedServicesPathSettingName];

            // A relative setting such as "services" is combined with this domain's base directory.
            if (!Path.IsPathRooted(hostedServicesPath))
            {
                hostedServicesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, hostedServicesPath);
            }

            // The handle's static paths are set from this value before ServicesPath is read for
            // the application base below.
            AppHostHandle.SetServicesPaths(hostedServicesPath);

            AppDomainSetup setup = new AppDomainSetup();

			setup.ApplicationBase = AppHostHandle.ServicesPath.FullName;
			setup.ConfigurationFile = "administration.config";
			setup.ApplicationName = String.Format(
				"AdministrationDomain-{0}",
				_cycleCount);
            // Without shadow copying the new domain loads files in place, which is why a domain is
            // unloaded before the services directory is cleared or refilled.
            setup.ShadowCopyFiles = "false";

			_domain = AppDomain.CreateDomain(
				setup.ApplicationName,
				null,
				setup);

			// The handle is created inside the new domain and reached through a proxy.
			_handle = (AppHostHandle)_domain.CreateInstanceFromAndUnwrap(
				Path.Combine(hostedServicesPath, "RalmeNex.Administration.dll"),
				"RalmeNex.Administration.AppHostHandle");
			
			// start should return immediately
			_handle.Start(
				_handle_TriggerUnload,
				logReqs);

			if (_log.IsInfoEnabled)
			{
				_log.InfoFormat(
@"Started isolated AppDomain [{3}] for Administration Services; cycle count: [{0}] @ [{1}] - previous cycle @ [{2}]",
					_cycleCount, _lastStartTime, _prevStartTime, _domain.SetupInformation.ApplicationName);
			}

			// Runs only when everything above succeeded, so a failed start reuses the same domain
			// name next time.
			_cycleCount++;
        }

		private void _handle_TriggerUnload(object sender, EventArgs e)
		{
            if (_log.IsDebugEnabled)
                _log.DebugFormat("Staging timer to recycle AppDomain [{0}]", AppDomain.CurrentDomain.SetupInformation.ApplicationName);

            // Stopping first lets the handle's listener go before the timer unloads the domain and
            // the port wait begins.
            if (_handle != null)
				_handle.Stop();

			// Fires HandleTimer once after 500 ms on a pool thread, so this callback returns
			// without waiting for the recycle.
			_timer.Change(500, Timeout.Infinite);
		}

		#region Overrides
        public override string ToString()
        {
            return "The Host Instance";
        }
		#endregion

		#region Events
		public void HandleTimer(Object state)
		{
			// The port is read through the proxy before unloading, because the proxy cannot be
			// used once its domain is gone.
			Int32 port = _handle.HttpPort;

			if (_log.IsDebugEnabled)
				_log.DebugFormat("Unloading domain: [{0}] then waiting for port [{1}] to close.", _domain.SetupInformation.ApplicationName, port);

			AppDomain.Unload(_domain);
			releaseAppDomain();

			try
			{
				PortWaitHandler handler = watchForPortToOpen;

				// The port is also passed as state so a timeout retry in portWatchComplete waits
				// on the same port.
				handler.BeginInvoke(
					port,
					2000,
					portWatchComplete,
					port);
			}
			catch (Exception ex)
			{
				_log.Error("Failed to reset isolated AppDomain; HandleTimer failed.", ex);
			}
		}
		#endregion
    }
}
