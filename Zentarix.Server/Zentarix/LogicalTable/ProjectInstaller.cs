/*
 * Installs the server as an automatically started Windows service named ZentarixDb running under
 * the NetworkService account, and registers an event log source in the Application log.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Zentarix.LogicalTable
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller ZentarixInstaller;
        private ServiceInstaller ZentarixServiceInstaller;
        private Program ZentarixServer;

        public ProjectInstaller()
        {
            InitializeComponent();

            // Added beside the service installers so the source exists when the service is
            // installed.
            EventLogInstaller eventLogInstaller = new EventLogInstaller();
            eventLogInstaller.Source = "Zentarix Server";
            eventLogInstaller.Log = "Application";
            this.Installers.Add(eventLogInstaller);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ZentarixInstaller = new ServiceProcessInstaller();
            this.ZentarixServiceInstaller = new ServiceInstaller();
            this.ZentarixServer = new Program();

            this.ZentarixInstaller.Account = ServiceAccount.NetworkService;
            this.ZentarixInstaller.Password = null;
            this.ZentarixInstaller.Username = null;

            this.ZentarixServiceInstaller.Description = "Zentarix Database Server";
            this.ZentarixServiceInstaller.DisplayName = "Zentarix Database Server";
            this.ZentarixServiceInstaller.ServiceName = "ZentarixDb";
            this.ZentarixServiceInstaller.StartType = ServiceStartMode.Automatic;

            this.ZentarixServer.ExitCode = 0;
            this.ZentarixServer.ServiceName = "ZentarixDb";

            this.Installers.AddRange(new Installer[] {
                this.ZentarixInstaller,
                this.ZentarixServiceInstaller});
        }
    }
}
