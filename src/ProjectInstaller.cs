/*
 * Registers this assembly's service installers so installation tools find and set up the service.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace WEB2APIBookingComReceive {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
    }
}
