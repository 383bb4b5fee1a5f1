namespace Ixtelin.UpdateManager
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Ixtelin.Emily.Common;
    using Ixtelin.Storage;

    /// <summary>
    /// The update run of the program: download, install in order, complete, relaunch the caller.
    /// </summary>
    public static class UpdateManagerTools
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The folder of uninstallers beside the program.
        /// </summary>
        public const string folderUninstaller = @"Uninstall";

        /// <summary>
        /// Applies the current work list: downloads what is queued for download, makes the queued
        /// items New (not installed before) or Update, runs the installers of CurrentUpdates through
        /// Utilities.LaunchApp (elevated when the module needs admin rights), completes each one
        /// that exits 0 or with its reboot code, ends the run and relaunches the caller. True when
        /// nothing failed.
        /// </summary>
        public static bool ApplyUpdates(string caption)
        {
            UpdaterWorkList workList = UpdaterWorkList.Current;
            if (null == workList)
            {
                Console.WriteLine("No work list for {0}.", Singleton<MainStorage>.Instance.ProjectName);
                return false;
            }
            UpdaterWorkList previous = UpdaterWorkList.Previous;
            foreach (UpdaterWorkItem item in workList.WorkList.Where(i => i.IsQueued))
            {
                if (item.UpdateAction == UpdaterWorkAction.UpdateCached || Download(item.UpdateItem))
                {
                    item.UpdateAction = (null != previous && null != previous.FindItem(item.UpdateItem)) ? UpdaterWorkAction.Update : UpdaterWorkAction.New;
                }
                else
                {
                    item.UpdateAction = UpdaterWorkAction.None;
                    item.UpdateResult = UpdaterWorkResult.DownloadFailed;
                }
            }
            UpdaterWorkList.Current = workList;

            CurrentUpdates updates = new CurrentUpdates(workList);
            caption = String.IsNullOrEmpty(caption) ? updates.Name : caption;
            foreach (InstallerItem installer in updates.Items)
            {
                updates.CurrentItem = installer;
                IxtelinUpdate update = installer.WorkItem.UpdateItem;
                string file = UpdaterWorkList.DownloadPath(update);
                Console.WriteLine("{0}: {1,3}% installing {2} {3}{4}", caption, updates.RunningPercent, update.DisplayName ?? update.Name, update.Version, update.AdminPrivilegeRequired ? " (admin)" : "");
                int exitCode = -1;
                try
                {
                    exitCode = Utilities.LaunchApp(file, update.InstallerArguments ?? String.Empty, Path.GetDirectoryName(file), update.AdminPrivilegeRequired, true).ExitCode;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "{0}: {1} did not run", MethodBase.GetCurrentMethod().Name, file);
                }
                updates.RunningCount += (long)update.FileSize * 2;
                if (0 == exitCode || exitCode.ToString() == update.InstallerRebootExitCode)
                {
                    updates.CompleteItem(installer.WorkItem);
                }
                else
                {
                    _logger.Debug("{0}: {1} failed with exit code {2}", MethodBase.GetCurrentMethod().Name, update.Name, exitCode);
                    installer.WorkItem.UpdateResult = UpdaterWorkResult.InstallationFailed;
                }
            }
            updates.InstallationCompleted();
            Console.WriteLine("{0}: {1}, {2} of {3} installed.", caption, workList.UpdateResult, workList.UpdatesCompleted, updates.Items.Count);

            if (!String.IsNullOrEmpty(workList.CallerToReload))
            {
                Utilities.LaunchApp(workList.CallerToReload, String.Join(" ", workList.CallerToReloadArguments), Path.GetDirectoryName(workList.CallerToReload), false, false);
            }
            return workList.UpdateResult == UpdaterOverallResult.Succeeded;
        }

        /// <summary>
        /// Downloads the update's file to its UpdaterWorkList.DownloadPath; a failed download
        /// leaves no file.
        /// </summary>
        private static bool Download(IxtelinUpdate update)
        {
            string file = UpdaterWorkList.DownloadPath(update);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Exception error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                WebClient client = update.DownloadFile(file, (s, e) => { error = e.Error ?? (e.Cancelled ? new OperationCanceledException() : null); done.Set(); }, null);
                if (null == client)
                {
                    return false;
                }
                done.WaitOne();
                client.Dispose();
            }
            if (null != error)
            {
                _logger.Error(error, "{0}: {1} from {2}", MethodBase.GetCurrentMethod().Name, file, update.DownloadURL);
                File.Delete(file);
                return false;
            }
            // A downloaded file has no execute permission on Unix; the installer needs one.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                chmod(file, 0x1ED); // 0755
            }
            return true;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);
    }
}
