/*
 * Marked RunInstaller so install tools pick it up and register the service.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace IStockService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
