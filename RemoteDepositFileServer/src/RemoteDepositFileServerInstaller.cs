/*
 * Installer that InstallHelper finds through the RunInstaller attribute; the constructor sets the
 * description, display name and service name, and BeforeInstall replaces the start type and
 * account with the values Program parsed from the command line.
 */
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using RalmeNex;

namespace RalmeNex.RemoteDepositService {
    [System.ComponentModel.RunInstaller(true)]
    public partial class RemoteDepositFileServerInstaller : Installer {
        public RemoteDepositFileServerInstaller() {
            InitializeComponent();

            serviceInstaller1.Description =
                string.IsNullOrEmpty(ProcessIdentity.Description)
                ? "Hosting process for the Contoso Remote Deposit File Server Host."
                : ProcessIdentity.Description;

            serviceInstaller1.DisplayName = ProcessIdentity.DisplayName;
            serviceInstaller1.ServiceName = ProcessIdentity.Name;
            // Overwritten by BeforeInstall with Program.Account.
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
        }

        private void serviceProcessInstaller1_BeforeInstall(object sender, InstallEventArgs e) {
            // Refuses to run under InstallUtil.exe, where Program.Main never parses flags and the
            // static start mode and account would keep their initial values.
            if (Assembly.GetEntryAssembly().Location.EndsWith("installutil.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This service includes self-installation features and should not be used with InstallUtil.exe.  Run the service assembly for command line usage.");

            serviceInstaller1.StartType = Program.StartMode;
            serviceProcessInstaller1.Account = Program.Account;
        }
    }
}
