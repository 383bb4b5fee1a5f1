/*
 * Builds the ordered list of installer items for one update run from a work list and tracks
 * byte-based progress across them. The constructor sorts work items by installation priority and
 * keeps those that always execute or are new or updated. It also totals their sizes and records
 * whether any needs admin rights. Completion calls are passed back to the same work list.
 */
namespace Ixtelin.UpdateManager
{
	using System;
	using System.Linq;
	using System.Reflection;

	using Ixtelin.Emily.Common;
	using Ixtelin.Storage;
	using Ixtelin.UpdateClient;

	public class CurrentUpdates : InstallerGroup
	{
		private static readonly ILogger _logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private UpdaterWorkList masterWorkList;

		public bool AdminRequired { get; private set; }

		public InstallerItem CurrentItem { get; set; }

		public long RunningCount { get; set; }

		public long RunningTotal { get; set; }

		public int RunningPercent 
		{
			get
			{
				if (RunningTotal == 0)
				{
					return 0;
				}
				// Integer percent; e.g. count 300 of total 1200 gives 30000 / 1200 = 25, and a
				// zero total returns 0 instead of dividing by zero.
				return (int)((RunningCount * 100) / RunningTotal);
			}
		}

		public CurrentUpdates(UpdaterWorkList masterList)
			: base(Singleton<MainStorage>.Instance.ProjectName)
		{
			this.masterWorkList = masterList;
			this.AdminRequired = false;
			this.RunningCount = 0;
			this.RunningTotal = 0;

			// OrderBy is stable, so items with equal priority keep their work list order.
			var sortedList = masterList.WorkList.OrderBy(p=>p.UpdateItem.InstallationPriority).ToList();

			foreach (var item in sortedList)
			{
				if (item.UpdateItem.AlwaysExecute)
				{
					this.AddWorkItem(new InstallerItem(item));
					this.AdminRequired |= item.UpdateItem.AdminPrivilegeRequired;
					// Each kept item adds twice its file size to the total, so a 500-byte item
					// adds 1000.
					this.RunningTotal += ((long)item.UpdateItem.FileSize * 2);
				}
				else
				{
					switch(item.UpdateAction)
					{
						case UpdaterWorkAction.New:
						case UpdaterWorkAction.Update:
							this.AddWorkItem(new InstallerItem(item));
							this.AdminRequired |= item.UpdateItem.AdminPrivilegeRequired;
							this.RunningTotal += ((long)item.UpdateItem.FileSize * 2);
							break;
					}
				}
			}

			foreach (InstallerItem item in this.Items)
			{
				_logger.Debug("{0}::admn={1,-4} actn={2,-10} vers={3,-14} name={4}", MethodInfo.GetCurrentMethod().Name, item.WorkItem.UpdateItem.AdminPrivilegeRequired ? "YES" : "no", item.WorkItem.UpdateAction, item.WorkItem.UpdateItem.Version, item.WorkItem.UpdateItem.Name);
			}
		}

		public void CompleteItem(UpdaterWorkItem workItem)
		{
			this.masterWorkList.ItemCompleted(workItem);
		}

		public void InstallationCompleted()
		{
			this.masterWorkList.InstallationCompleted();
		}

		protected override void _checkForUpdates()
		{
			throw new NotImplementedException("NO CHECKING HERE");
		}
	}
}
