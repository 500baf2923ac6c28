using System.ServiceProcess;

namespace WEB2APIBookingComReceive {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            // Runs the process as a Windows service. It must be started by the Service Control
            // Manager, not from a console.
            ServiceBase.Run(new WEB2APIBookingComReceive());
        }
    }
}
