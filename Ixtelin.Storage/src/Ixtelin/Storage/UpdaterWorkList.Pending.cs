namespace Ixtelin.Storage
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public partial class UpdaterWorkList
    {
        /// <summary>
        /// Where an update's file is downloaded to and installed from: the project's Updater
        /// storage, Downloads, "name_version", the file name.
        /// </summary>
        public static string DownloadPath(IxtelinUpdate update)
        {
            string file = update.FileName ?? update.OriginalFileName ?? Path.GetFileName(new Uri(update.DownloadURL).LocalPath);
            return Path.Combine(Spec.FolderName, "Downloads", Path.GetFileName(update.Name + "_" + update.Version), Path.GetFileName(file));
        }

        /// <summary>
        /// Product updates: see IsUpdatePendingWithFWVersion, without a firmware version.
        /// </summary>
        public static bool IsUpdatePending(List<IxtelinUpdate> updates, uint pid)
        {
            return IsUpdatePendingWithFWVersion(updates, pid, null);
        }

        /// <summary>
        /// Queues in the current list each update newer than the version it has there (else in the
        /// previous list, else none): UpdateCached when its whole file is already downloaded, else
        /// Download; and counts UpdatesRequired. A module for the device's pid is compared with
        /// the firmware version instead, when the device gave one (not "0.0.0.0"). Versions that do
        /// not parse are compared as text. True when any of these updates is queued.
        /// </summary>
        public static bool IsUpdatePendingWithFWVersion(List<IxtelinUpdate> updates, uint pid, string firmwareVersion)
        {
            UpdaterWorkList current = Current ?? new UpdaterWorkList();
            UpdaterWorkList previous = Previous;
            bool pending = false;
            foreach (IxtelinUpdate update in updates)
            {
                UpdaterWorkItem item = current.FindItem(update);
                UpdaterWorkItem installed = item ?? (previous == null ? null : previous.FindItem(update));
                string version = installed == null ? null : installed.UpdateItem.Version;
                if (pid != 0 && update.USBProductID == pid && firmwareVersion != null && firmwareVersion != "0.0.0.0")
                {
                    version = firmwareVersion;
                }
                Version have, offered;
                bool newer = Version.TryParse(version, out have) && Version.TryParse(update.Version, out offered) ? offered > have : update.Version != version;
                if (newer)
                {
                    if (item == null)
                    {
                        item = new UpdaterWorkItem();
                        current.WorkList.Add(item);
                    }
                    string file = DownloadPath(update);
                    item.UpdateItem = update;
                    item.UpdateAction = File.Exists(file) && (update.FileSize == 0 || (ulong)new FileInfo(file).Length == update.FileSize) ? UpdaterWorkAction.UpdateCached : UpdaterWorkAction.Download;
                    item.UpdateResult = UpdaterWorkResult.Unknown;
                }
                pending |= item != null && item.IsQueued;
            }
            current.UpdatesRequired = current.WorkList.Count(i => i.IsQueued);
            Current = current;
            return pending;
        }
    }
}
