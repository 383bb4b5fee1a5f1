namespace Ixtelin.UpdateManager
{
    using System;
    using System.Linq;
    using System.Windows.Forms;

    using Ixtelin.Emily.Common;
    using Ixtelin.Storage;

    internal static class Program
    {
        /// <summary>
        /// The switch of SyroTix's uninstall launch: runs the uninstallers of a folder.
        /// </summary>
        internal const string UninstallSwitch = "/ZZZz";

        /// <summary>
        /// UpdateManager.exe /s:&lt;project&gt; [/t:"caption"] applies the project's current work list
        /// and relaunches the caller; /admin (Utilities.AdminHelperSwitch) is the elevated helper
        /// that runs what Utilities.LaunchApp sends through the RUM pipe; /ZZZz [folder] runs the
        /// uninstallers of the folder (by default the Uninstall folder beside the program).
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Log4netLogger.Configure("UpdateManager", "log4net.config");
            ILogger logger = new Log4netLogger(typeof(Program));

            if (args.Length > 0 && args[0] == Utilities.AdminHelperSwitch)
            {
                Application.Run(new AdminApplicationContext(logger));
                return 0;
            }
            if (args.Length > 0 && args[0] == UninstallSwitch)
            {
                new UninstallManager().Uninstall(args.Length > 1 ? args[1] : "");
                return 0;
            }

            string project = args.Where(a => a.StartsWith("/s:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(3)).FirstOrDefault();
            string caption = args.Where(a => a.StartsWith("/t:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(3)).FirstOrDefault();
            Storage_Project storageProject;
            if (!Enum.TryParse(project, true, out storageProject))
            {
                Console.Error.WriteLine("usage: UpdateManager.exe /s:<project> [/t:\"caption\"] | {0} | {1} [folder]", Utilities.AdminHelperSwitch, UninstallSwitch);
                return 1;
            }
            Singleton<MainStorage>.Instance.Project = storageProject;
            return UpdateManagerTools.ApplyUpdates(caption) ? 0 : 1;
        }
    }
}
