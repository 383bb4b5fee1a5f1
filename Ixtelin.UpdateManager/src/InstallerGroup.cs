namespace Ixtelin.UpdateManager
{
    using System.Collections.Generic;

    using Ixtelin.Storage;

    /// <summary>
    /// A named group of installers, run in the order they were added.
    /// </summary>
    public abstract class InstallerGroup
    {
        private readonly List<InstallerItem> items = new List<InstallerItem>();

        protected InstallerGroup(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public IList<InstallerItem> Items
        {
            get { return this.items.AsReadOnly(); }
        }

        protected void AddWorkItem(InstallerItem item)
        {
            this.items.Add(item);
        }

        protected abstract void _checkForUpdates();
    }

    /// <summary>
    /// One installer to run: the work list item it comes from.
    /// </summary>
    public class InstallerItem
    {
        public InstallerItem(UpdaterWorkItem workItem)
        {
            this.WorkItem = workItem;
        }

        public UpdaterWorkItem WorkItem { get; private set; }
    }
}
