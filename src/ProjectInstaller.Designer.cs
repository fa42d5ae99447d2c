namespace elriDor
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.elriDorProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.elriDorInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // elriDorProcessInstaller
            // 
            this.elriDorProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.elriDorProcessInstaller.Password = null;
            this.elriDorProcessInstaller.Username = null;
            // 
            // elriDorInstaller
            // 
            this.elriDorInstaller.ServiceName = "elriDor";
            this.elriDorInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.elriDorInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.elriDorProcessInstaller,
            this.elriDorInstaller});
        }

        private System.ServiceProcess.ServiceProcessInstaller elriDorProcessInstaller;
        private System.ServiceProcess.ServiceInstaller elriDorInstaller;
    }
}
