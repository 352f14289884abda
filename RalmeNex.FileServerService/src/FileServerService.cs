using System;
using System.ServiceProcess;
using System.Timers;
using log4net;

namespace RalmeNex.Transfer {
    public class FileServerService : ServiceBase {
        private static readonly ILog _log = LogManager.GetLogger(typeof(FileServerService));
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FileServerService() {
            // This call is required by the Designer.

            InitializeComponent();
        }
        
        protected override void OnStart(string[] args) {
            try {
                // The args here are service start parameters, not the command line that installed
                // the service.
                Program.StartHost(new Args(args));
            } catch (Exception e) {
                _log.Error(e);
                ExitCode = 1064;  // ERROR_EXCEPTION_IN_SERVICE
                // The exit code is set before stopping so the failure is reported.
                // Environment.Exit then ends the process at once.
                Stop();
                Environment.Exit( ExitCode);
            }
        }

        protected override void OnStop() {
            try {
                // Stop ignores its Args, so null is enough.
                Program.StopHost(null);
            } catch (Exception e) {
                _log.Error(e);
                ExitCode = 1064;  // ERROR_EXCEPTION_IN_SERVICE
                Environment.Exit(ExitCode);
            }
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

            // The shared host is disposed along with the service.
            if (disposing && (Program._host != null)) {
                Program._host.Dispose();
            }

            base.Dispose( disposing );
        }

        #region Component Designer generated code
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

			this.ServiceName = Program.Name;
        }

        #endregion
    }
}
