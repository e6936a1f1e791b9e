using System.ServiceProcess;

namespace MqMailCheck
{
    /// <summary>
    /// Installer library class for MqMailCheck, allows one to install / uninstall the Windows service.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        /// <summary>
        /// The Installer class constructor for our service. This is used in Visual Studio mostly to
        /// install services under the operating system. This was auto-generated with VS .Net 2003 IDE.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }



        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        { 
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller.DisplayName = MqMailCheck.MqMailCheckDisplayName;
            this.serviceInstaller.ServiceName = MqMailCheck.MqMailCheckServiceName;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }
        #endregion
    }
}
