using System;
using System.Globalization;
using System.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Storage.Properties;
using Ixtelin.UpdateClient;

namespace UpdateClientExample
{
    /// <summary>
    /// The caller's part for 002: UpdateClient.exe [--server URL] product|pid... registers each
    /// product name and device PID (a number, 0x for hex) with SyroTix, checks the cloud, prints
    /// what it found and performs the updates: UpdateManager.exe, staged in the temp folder,
    /// installs them and starts this program again with --updated, which only checks and prints.
    /// The server defaults to the settings of the .config (this machine, port 8790).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Log4netLogger.Configure("UpdateClient", "log4net.config");
            int server = Array.IndexOf(args, "--server");
            if (server >= 0 && server + 1 < args.Length)
            {
                Settings.Instance.EmilyServer = Settings.Instance.EmilyServerEx = Settings.Instance.Manifest2Server = args[server + 1].TrimEnd('/') + "/";
            }
            bool updated = args.Contains("--updated");

            SyroTix client = SyroTix.Instance;
            foreach (string arg in args.Where((a, i) => !a.StartsWith("--") && (i == 0 || args[i - 1] != "--server")))
            {
                int pid;
                if (arg.StartsWith("0x") ? int.TryParse(arg.Substring(2), NumberStyles.HexNumber, null, out pid) : int.TryParse(arg, out pid))
                    client.RegisterForDeviceUpdatesByPid(pid);
                else
                    client.RegisterForProductUpdates(arg);
            }
            client.Caption = "Ixtelin \"Example\" Update";
            client.CallerToReloadArguments = "--updated " + string.Join(" ", args.Where(a => a != "--updated").Select(a => "\"" + a + "\""));

            SyroTixList list = new SyroTixList();
            bool found = client.CheckForUpdates(ref list);
            Console.WriteLine("{0}checked {1} at {2}: {3} update(s)", updated ? "After updating: " : "", client.LastServerCheckIPAddress, client.LastServerCheckTime, found ? list.Count : 0);
            foreach (SyroTixItem item in found ? list : new SyroTixList())
                Console.WriteLine("  {0} {1} -> {2} {3} {4}", item.moduleName, item.oldVersion, item.newVersion, item.action, SyroTixItem.humanReadableByteCount(item.fileSize, true));
            if (updated && null != UpdaterWorkList.Previous)
            {
                foreach (UpdaterWorkItem item in UpdaterWorkList.Previous.WorkList)
                    Console.WriteLine("  installed {0} {1}: {2}", item.UpdateItem.Name, item.UpdateItem.Version, item.UpdateResult);
            }
            if (!found || updated)
                return 0;

            // Starts the update manager and ends this program when it has started.
            Console.WriteLine("Performing the updates...");
            return client.PerformUpdates(list) ? 0 : 1;
        }
    }
}
