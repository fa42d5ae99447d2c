using System.ComponentModel;
using System.Configuration.Install;

namespace elriDor
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Discovered by InstallUtil via RunInstaller(true); installs the service under LocalSystem
        /// as "elriDor".
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void elriDorInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
