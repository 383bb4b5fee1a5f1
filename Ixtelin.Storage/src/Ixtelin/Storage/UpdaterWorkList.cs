using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    /// <summary>
    /// One module of a work list: the update, what to do with it, and how that went.
    /// </summary>
    [DataContract(Name = "UpdaterWorkItem", Namespace = "")]
    public class UpdaterWorkItem
    {
        [DataMember(Name = "UpdateItem", Order = 1)]
        public IxtelinUpdate UpdateItem { get; set; }

        [DataMember(Name = "UpdateAction", Order = 2)]
        public UpdaterWorkAction UpdateAction { get; set; }

        [DataMember(Name = "UpdateResult", Order = 3)]
        public UpdaterWorkResult UpdateResult { get; set; }

        /// <summary>
        /// Queued by the update client for the update manager: to download, or already downloaded.
        /// </summary>
        public bool IsQueued
        {
            get { return UpdateAction == UpdaterWorkAction.Download || UpdateAction == UpdaterWorkAction.UpdateCached; }
        }
    }

    /// <summary>
    /// The modules the update client found and the update manager works through. The current
    /// list and the previous one (the versions installed before) are kept in the machine's
    /// storage of the project.
    /// </summary>
    [DataContract(Name = "UpdaterWorkList", Namespace = "")]
    public partial class UpdaterWorkList : IxtelinStorable
    {
        private const string CurrentFileName = "CurrentWorkList.xml";
        private const string PreviousFileName = "PreviousWorkList.xml";

        [DataMember(Name = "WorkList", Order = 1)]
        public List<UpdaterWorkItem> WorkList { get; set; }

        [DataMember(Name = "UpdatesRequired", Order = 2)]
        public int UpdatesRequired { get; set; }

        [DataMember(Name = "UpdatesCompleted", Order = 3)]
        public int UpdatesCompleted { get; set; }

        [DataMember(Name = "UpdateResult", Order = 4)]
        public UpdaterOverallResult UpdateResult { get; set; }

        [DataMember(Name = "CallerToReload", Order = 5)]
        public string CallerToReload { get; set; }

        [DataMember(Name = "CallerToReloadArguments", Order = 6)]
        public List<string> CallerToReloadArguments { get; set; }

        [DataMember(Name = "LastServerCheckTime", Order = 7)]
        public DateTime LastServerCheckTime { get; set; }

        [DataMember(Name = "LastServerCheckIPAddress", Order = 8)]
        public string LastServerCheckIPAddress { get; set; }

        public UpdaterWorkList()
        {
            WorkList = new List<UpdaterWorkItem>();
            CallerToReloadArguments = new List<string>();
            LastServerCheckTime = DateTime.MinValue;
            LastServerCheckIPAddress = string.Empty;
        }

        private static StorageSpecification Spec
        {
            get
            {
                return new StorageSpecification
                {
                    UserPreference = Storage_UserPreference.AllUsers,
                    Project = Singleton<MainStorage>.Instance.Project,
                    ProjectFolder = "Updater",
                    LoadPreference = Storage_LoadPreference.LocalOnly,
                    SavePreference = Storage_SavePreference.LocalOnly
                };
            }
        }

        /// <summary>
        /// The stored current list, read anew on every get; null when none is stored.
        /// </summary>
        public static UpdaterWorkList Current
        {
            get { return LoadObject(typeof(UpdaterWorkList), Spec, CurrentFileName) as UpdaterWorkList; }
            set { value.SaveStorage(Spec, CurrentFileName); }
        }

        public static UpdaterWorkList Previous
        {
            get { return LoadObject(typeof(UpdaterWorkList), Spec, PreviousFileName) as UpdaterWorkList; }
            set { value.SaveStorage(Spec, PreviousFileName); }
        }

        public UpdaterWorkItem FindItem(string moduleName)
        {
            return WorkList.FirstOrDefault(item => string.Equals(item.UpdateItem.Name, moduleName, StringComparison.OrdinalIgnoreCase));
        }

        public UpdaterWorkItem FindItem(IxtelinUpdate update)
        {
            return FindItem(update.Name);
        }

        public void Add(string moduleName, string moduleVersion)
        {
            WorkList.Add(new UpdaterWorkItem
            {
                UpdateItem = new IxtelinUpdate { Name = moduleName, DisplayName = moduleName, Version = moduleVersion },
                UpdateAction = UpdaterWorkAction.None,
                UpdateResult = UpdaterWorkResult.Unknown
            });
        }

        /// <summary>
        /// Marks the item done and counts it, in the stored current list.
        /// </summary>
        public void ItemCompleted(UpdaterWorkItem workItem)
        {
            UpdaterWorkItem item = FindItem(workItem.UpdateItem) ?? workItem;
            item.UpdateResult = UpdaterWorkResult.Complete;
            item.UpdateAction = UpdaterWorkAction.None;
            UpdatesCompleted++;
            Current = this;
        }

        /// <summary>
        /// Ends a run: the list becomes the previous list (the installed versions) too, except that
        /// a module that failed keeps its earlier entry there (or none), so it is offered again.
        /// </summary>
        public void InstallationCompleted()
        {
            Func<UpdaterWorkItem, bool> failed = item => item.UpdateResult == UpdaterWorkResult.Failed || item.UpdateResult == UpdaterWorkResult.InstallationFailed || item.UpdateResult == UpdaterWorkResult.DownloadFailed;
            UpdateResult = WorkList.Any(failed) ? UpdaterOverallResult.Failed : UpdaterOverallResult.Succeeded;
            UpdatesRequired = 0;
            Current = this;
            UpdaterWorkList previous = Previous;
            List<UpdaterWorkItem> all = WorkList;
            WorkList = all.Select(item => !failed(item) ? item : previous == null ? null : previous.FindItem(item.UpdateItem)).Where(item => item != null).ToList();
            Previous = this;
            WorkList = all;
        }

        /// <summary>
        /// Records when and at which address the update server was last asked.
        /// </summary>
        public static void UpdateServerInfo(DateTime checkTime, string ipAddress)
        {
            UpdaterWorkList workList = Current ?? new UpdaterWorkList();
            workList.LastServerCheckTime = checkTime;
            workList.LastServerCheckIPAddress = ipAddress ?? string.Empty;
            Current = workList;
        }
    }
}
