using System.Configuration.Install;
using System.ServiceProcess;

namespace IStockService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Designer variable
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Declare serviceProcessInstaller1 and serviceInstaller1 at the class level
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        // Override the Dispose method to ensure proper cleanup
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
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
            // Assign values to the fields
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.DelayedAutoStart = true;
            this.serviceInstaller1.Description = "Purpose Built InStock Data Service";
            this.serviceInstaller1.DisplayName = "VELVATIX InStockFWService";
            this.serviceInstaller1.ServiceName = "PBSinStockFWService";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }

        #endregion
    }
}
