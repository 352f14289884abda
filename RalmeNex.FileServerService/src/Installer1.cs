using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Reflection;
using RalmeNex.GlobalResources;

namespace RalmeNex.Transfer {
    /// <summary>
    /// Summary description for Installer1.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : System.Configuration.Install.Installer {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// LocalSystem is only a default. BeforeInstall replaces it with Program.Account.
        /// </summary>
        public Installer1()
        {
            // This call is required by the Designer.
            InitializeComponent();
            // Initialization should include user overridden information
            initializeInstaller();
			// Run the service as LocalSystem by default. Program.Main may change this
			serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
		}

		void serviceProcessInstaller1_BeforeInstall(object sender, InstallEventArgs e)
		{
            // Installing through installutil.exe is rejected. The service has to be installed by
            // this program's own install switch.
            if (Assembly.GetEntryAssembly().Location.EndsWith("installutil.exe",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(CommonErrors.ERR_SELF_INSTALLED_SERVICE_ERROR);

			// Start type and account are read at install time from Program, not fixed in the
			// installer.
			serviceInstaller1.StartType = Program.StartMode;
			serviceProcessInstaller1.Account = Program.Account;
		}

        private void initializeInstaller()
        {
            // Instantiate installers for process and services.
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            // The services run under the system account. 
            // makes it either run with self-specified user account, or prompting for user creds during install ...
            serviceProcessInstaller1.Password = null;
            // With the User account and no username, the process installer prompts for credentials
            // during install.
            serviceProcessInstaller1.Username = null;
			serviceProcessInstaller1.BeforeInstall += serviceProcessInstaller1_BeforeInstall;

            // The services are started manually - can override & use administrative console instead.
            // Service Information.
            serviceInstaller1.Description = ProcessIdentity.Description;
            serviceInstaller1.DisplayName = ProcessIdentity.DisplayName;
            serviceInstaller1.ServiceName = ProcessIdentity.Name;

            // Add installers to collection.
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                serviceProcessInstaller1,
                serviceInstaller1});
        }

		/// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if(components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
