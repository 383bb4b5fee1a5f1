using Ixtelin.Emily.Common;
using System;
using System.IO;
using System.Windows.Forms;

namespace Ixtelin.AIOInstallManager {
    internal static class Program {
        /// <summary>
        /// Installs the bundle that sits beside the program; with Utilities.AdminHelperSwitch it
        /// is the elevated helper that runs what Utilities.LaunchApp sends through the RUM pipe.
        /// </summary>
        [STAThread]
        private static void Main(string[] args) {
            Log4netLogger.Configure("AIOInstallManager", "log4net.config");
            ILogger logger = new Log4netLogger(typeof(Program));

            if(args.Length > 0 && args[0] == Utilities.AdminHelperSwitch) {
                Application.Run(new AdminApplicationContext(logger));
                return;
            }

            InstallManager manager = new InstallManager(Path.GetDirectoryName(Util.GetProcessExeName()));
            Application.Run(new AIOInstallManagerEntry(manager));
        }
    }
}
