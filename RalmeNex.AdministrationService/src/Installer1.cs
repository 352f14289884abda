/*
 * Describes how the service is registered: one process installer and one service installer whose
 * name, display name and description come from ProcessIdentity. RunInstaller(true) lets install
 * tooling find this class by reflection. Just before install, the start type and account are
 * replaced by Program.StartMode and Program.Account, and an install run through installutil.exe is
 * refused.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

using RalmeNex.GlobalResources;

namespace RalmeNex.Services
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class Installer1 : System.Configuration.Install.Installer
    {
        public Installer1()
        {
            InitializeComponent();

			initializeInstaller();
			// LocalSystem is only a default; BeforeInstall replaces it with Program.Account.
			serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;			
        }

        /// <summary>
        /// This is being hooked because it may be possible to either reset the service name, or the service account based on
        /// additional information provided for use by this event.
        /// </summary>
        private void serviceProcessInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {
			// The entry assembly's file name decides whether installutil.exe started the install;
			// if so, it is refused with an exception.
			if (System.Reflection.Assembly.GetEntryAssembly().Location.EndsWith("installutil.exe", StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(CommonErrors.ERR_SELF_INSTALLED_SERVICE_ERROR);

			serviceInstaller1.StartType = Program.StartMode;
			serviceProcessInstaller1.Account = Program.Account;
        }

		private void initializeInstaller()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

			// No credentials are set here, including when the account is User.
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;

			this.serviceProcessInstaller1.BeforeInstall += new InstallEventHandler(serviceProcessInstaller1_BeforeInstall);

			this.serviceInstaller1.Description = ProcessIdentity.Description;
			this.serviceInstaller1.DisplayName = ProcessIdentity.DisplayName;
			this.serviceInstaller1.ServiceName = ProcessIdentity.Name;
			
			this.Installers.AddRange(
			    new System.Configuration.Install.Installer[] {
			            this.serviceProcessInstaller1,
			            this.serviceInstaller1});
		}
    }
}
