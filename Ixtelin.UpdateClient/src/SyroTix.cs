namespace Ixtelin.UpdateClient
{
    using Ixtelin.Emily.Common;
    using Ixtelin.Storage;
    using Ixtelin.Storage.COPProtocol;
    using Ixtelin.Storage.QueryDevice;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Cache;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Xml.Linq;

    public sealed class SyroTix : Singleton<SyroTix>
    {
        /// <summary>
        /// Ixtelin bootloader Product ID.
        /// </summary>
        private const uint IXTELIN_BOOTLOADER_PID = 0x110D;

        /// <summary>
        /// Vendor ID for Ixtelin Products.
        /// </summary>
        private const uint IXTELIN_VENDOR_ID = 0x1532;

        /// <summary>
        /// Object used for locking all syncronized regions of code within the module.
        /// </summary>
        private static object syncRoot = new Object();

        private ILogger _logger = null;

        /// <summary>
        /// List of product names are represented as unique strings.
        /// </summary>
        private List<string> namedUpdates;

        /// <summary>
        /// List of SyroTixDevices that are identified by Device ID (VID 0x1532 always).
        /// </summary>
        private List<SyroTixDevice> pidUpdates;

        /// <summary>
        /// Name of the uninstall folder under the DeveloperSuite root. 
        /// </summary>
        private string folderUninstaller = @"Uninstall";

        /// <summary>
        /// Name of the executable file providing for updating capabilities.
        /// </summary>
        private string filenameUpdateManager = @"UpdateManager.exe";

        /// <summary>
        /// Full path and filename of the relocated update manager executable.
        /// </summary>
        private static string dstUpdater = null;

        #region FTP Server Material

        /// <summary>
        /// Address of the FTP service hosting update files.
        /// </summary>
        private string ftpHost = @"ftp://ftp.updates.example";

        /// <summary>
        /// Active Username used when connecting to FTP service.
        /// </summary>
        private string ftpUserName = @"<FTP_USER_NAME>";

        /// <summary>
        /// Active Password used when connection to FTP service.
        /// </summary>
        private string ftpPassword = @"<FTP_PASSWORD>";
        #endregion

        /// <summary>
        /// Headers to identify ourselves.
        /// </summary>
        private string downloadHeaders = @"User-Agent: IxtelinUpdateClient/";

        /// <summary>
        /// Full path and filename of assembly to be executed after updates.
        /// </summary>
        private string callerToReload;

        /// <summary>
        /// Arguments for the business assembly.
        /// </summary>
        private string callerToReloadArguments;

        /// <summary>
        /// Full path (minus filename) to the first instance of the update manager required for updating. This is overriden to the master location after
        /// after the insitaller copies the required files into their sandbox.
        /// </summary>
        private string pathToUpdateManager;

        /// <summary>
        /// Delegate to call before the update manager overlays the current one (Useful for custom shutdown clean-up).
        /// </summary>
        private LaunchUpdateManagerShutdownCallback afterUpdateManagerShutdownCallback = null;

        /// <summary>
        /// Name of the product to update.
        /// </summary>
        /// <value>Name of the product to update.</value>
        private string title;

        #region Properties 

        /// <summary>
        /// Gets or sets the path of the update manager.
        /// </summary>
        public string PathToUpdateManager { get { return this.pathToUpdateManager;} set { this.pathToUpdateManager = value; } }

        /// <summary>
        /// Gets or sets the Callers ReloadFilename.
        /// </summary>
        /// <value>CallerToReload.</value>
        public string CallerToReload { get { return this.callerToReload; } set { this.callerToReload = value; } }

        /// <summary>
        /// Gets or sets the Callers ReloadArguments.
        /// </summary>
        /// <value>CallerToReloadArguments.</value>
        public string CallerToReloadArguments { get { return this.callerToReloadArguments; } set { this.callerToReloadArguments = value; } }

        /// <summary>
        /// Gets or sets the (optional) user-defined callback used to postpone this module's need to
        /// overlay the executing binaries until it's finished doing business or until it has
        /// reactivated the Updater. This protects agents from abnormally terminating
        /// this module while it's trying to reinvoke updates or recorvery after updating. The
        /// delegate invokes after the update client has decided to update (successfuly so) and is about to
        /// terminate the agent executing this library so it can switch to the update manager
        /// in order to update modules. This callback can force this module to activate the update manager
        /// and thus force the updates to start at this point (maybe not the best idea).
        /// </summary>
        /// <value>Callback pointer.</value>
        public LaunchUpdateManagerShutdownCallback ShutdownCallback { get { return this.afterUpdateManagerShutdownCallback; } set { this.afterUpdateManagerShutdownCallback = value; } }

        /// <summary>
        /// Gets or sets the caption to display on top of the Update Manager's window. Null, empty or omittion causes the default product name to display. Conatins product name desired itself.
        /// </summary>
        /// <value>CallerToReload.</value>
        public string Caption { get { return this.title; } set { this.title = value; } }

        /// <summary>
        /// Gets the last time the server was called about updates. Use this time to determine
        /// if a call out to the server is required. If not, you can just ask for the update
        /// list. Expired lists will not appear in the update list.
        /// </summary>
        /// <value>Date/time of last check for updates online.</value>
        public DateTime LastServerCheckTime
        {
            get
            {
                DateTime retVal = DateTime.MinValue;
                UpdaterWorkList workList = UpdaterWorkList.Current;
                if (null != workList)
                {
                    retVal = workList.LastServerCheckTime;
                }
                return retVal;
            }
        }

        public string LastServerCheckIPAddress
        {
            get
            {
                string retVal = String.Empty;
                UpdaterWorkList workList = UpdaterWorkList.Current;
                if (null != workList)
                {
                    retVal = workList.LastServerCheckIPAddress;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Gets the UpdateManager executable name as a function of its manifest name.
        /// </summary>
        public string UpdateManagerExecutableName
        {
            get
            {
                return Path.ChangeExtension(this.filenameUpdateManager, @"exe");
            }
        }

        #endregion

        /// <summary>
        /// Constructor, used to set the folder where the application executable resides - so we know where to 
        /// reload it. Also determines the PathToUpdateManager from the executable location.
        /// </summary>
        internal SyroTix()
        {
            namedUpdates = new List<string>();
            pidUpdates = new List<SyroTixDevice>();

            _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType); // to my log.

            string executableToReLoadFilename = Util.GetProcessExeName();
            string executablePath = Path.GetDirectoryName(executableToReLoadFilename);
            this.PathToUpdateManager = executablePath;
            this.CallerToReload = executableToReLoadFilename;
            this.CallerToReloadArguments = string.Empty; // defualt is none.
            this.ShutdownCallback = null;
            _logger.Debug(@"{0} leave.", MethodBase.GetCurrentMethod().Name); // to my log.
        }

        /// <summary>
        /// Registers the generic software for update.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        public bool RegisterForProductUpdates(String productName)
        {
            bool retVal = true;

            if (!namedUpdates.Contains(productName))
            {
                namedUpdates.Add(productName);
                _logger.Debug(@"{0} Adding product: {1}", MethodBase.GetCurrentMethod().Name, productName); // to my log.
            }
            else
            {
                _logger.Debug(@"{0} Product: {1} already registered for updates. Ignoring.", MethodBase.GetCurrentMethod().Name, productName); // to my log.
            }

            return retVal;
        }

        /// <summary>
        /// Private method helper used to get a handle on the UpdateWorkList item or to create one if its doesn;t exist.
        /// </summary>
        /// <param name="wl"></param>
        /// <param name="moduleName"></param>
        /// <param name="moduleVersion"></param>
        /// <returns></returns>
        private bool AddToUpdateWorkList(ref UpdaterWorkList wl, String moduleName, String moduleVersion)
        {
            bool retVal = false;

            // either way we are going to need an item somewhere, so just make sure this doesn't fail as ensure existance.
            // first, the master list:
            if (null == wl)
            {
                _logger.Debug(@"{0} - No Work list created for this purpose. Creating one...", MethodBase.GetCurrentMethod().Name, wl); // to my log.
                wl = new UpdaterWorkList();
            }

            // did we get basic support to begin with?
            if (null != wl)
            {
                UpdaterWorkItem item = wl.FindItem(moduleName);
                if (null == item)
                {
                    _logger.Debug(@"{0} - No Work item created for this module: {1}. Adding to the work list...", MethodBase.GetCurrentMethod().Name, moduleName); // to my log.
                    wl.Add(moduleName, moduleVersion);
                    item = wl.FindItem(moduleName);
                }
                else
                {
                    _logger.Debug(@"{0} - Work item exists for this module: {1}, version: {2}. Upating only...", MethodBase.GetCurrentMethod().Name, moduleName, moduleVersion); // to my log.
                    item.UpdateItem.Version = moduleVersion;
                }

                // existance in the list, guaranteed, was it? If not, this really amounts to a real error.
                if (null != item)
                {
                    _logger.Debug(@"{0} - Updating Work item for this module: {1} to have no actions and successful intial status.", MethodBase.GetCurrentMethod().Name, moduleName); // to my log.
                    item.UpdateAction = UpdaterWorkAction.None;
                    item.UpdateResult = UpdaterWorkResult.Succeeded;
                    retVal = true;
                }
            }
            else
            {
                _logger.Debug(@"{0} list not created. Quitting.", MethodBase.GetCurrentMethod().Name); // to my log.
            }
            return retVal;
        }

        /// <summary>
        /// Adds a module/plugin to the current version list so it gets updated if required and can be used by BroadcastMe.
        /// Any module that uses BroadcastMe must call this method at launch so its version gets updated in the update work
        /// list. Otherwise, it will thrash on updates endlessly.
        /// </summary>
        /// <param name="moduleName">Filename Base of the module versus the filename, so RzBxy.dll would be plublished as RzBxy).</param>
        /// <param name="moduleVersion">Version string (3.12.2.0, for instance) to publish for this module as the "installed" version.</param>
        /// <returns></returns>
        public bool AddInstalledModuleVersion(String moduleName, String moduleVersion)
        {
            _logger.Debug(@"{0} - called with {1}, {2}.", MethodBase.GetCurrentMethod().Name, moduleName, moduleVersion); // to my log.

            bool retVal = false;

            // this is a current state publishing method, so updating the current list is what it's all about.
            UpdaterWorkList workList = null;
            try
            {
                // try to get the current work list.
                workList = UpdaterWorkList.Current;
                _logger.Debug(@"{0} - got current work list.", MethodBase.GetCurrentMethod().Name); // to my log.

                // see if this module has an entry that needs updating:
                if (this.AddToUpdateWorkList(ref workList, moduleName, moduleVersion))
                {
                    _logger.Debug(@"{0} - updated preexisting (or created) for current work list.", MethodBase.GetCurrentMethod().Name); // to my log.
                    UpdaterWorkList.Current = workList;
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - ERROR {1}.", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
            }

            if (retVal) // ok, do the same made for the previous work list only if we successfully parsed the currnet list.
            {
                try
                {
                    retVal = false;
                    // previous work list updating
                    workList = UpdaterWorkList.Previous;
                    _logger.Debug(@"{0} - got previous work list.", MethodBase.GetCurrentMethod().Name); // to my log.

                    // first, there is no reason for it not to exist if it doesn't exist... If "current" one exists, just promote it over.
                    if (null == workList)
                    {
                        _logger.Debug(@"{0} - previous work list nonexistent. Promoting current to previous.", MethodBase.GetCurrentMethod().Name); // to my log.
                        UpdaterWorkList.Previous = UpdaterWorkList.Current;
                        retVal = true;
                    }
                    // ptherwise, this is the same as above.

                    else if (this.AddToUpdateWorkList(ref workList, moduleName, moduleVersion))
                    {
                        _logger.Debug(@"{0} - updated preexisting (or created) for previous work list.", MethodBase.GetCurrentMethod().Name); // to my log.
                        UpdaterWorkList.Previous = workList;
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(@"{0} - ERROR {1}.", MethodBase.GetCurrentMethod().Name, ex.Message.ToString()); // to my log.
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// Registers for updates to a device based on its ProductID.
        /// </summary>
        /// <param name="pid">Product ID (PID) of the Ixtelin CoP device to query for updates.</param>
        public bool RegisterForDeviceUpdatesByPid(int pid)
        {
            bool retVal = true;
            _logger.Debug(@"{0} enter, pid = 0x{1:X4}.", MethodBase.GetCurrentMethod().Name, pid); // to my log.

            if (!pidUpdates.Contains(new SyroTixDevice((uint)pid)))
            {
                SyroTixDevice newDevice = new SyroTixDevice((uint)pid);

                // pre-fetch the firmware version so we only do this onece at this point for all devices with Firmware (mice, and ...?)
                newDevice.GetFirmwareVersion();

                pidUpdates.Add(newDevice);
                _logger.Debug(@"{0} Firmware update registered pid = {1}.", MethodBase.GetCurrentMethod().Name, pid); // to my log.
            }
            else
            {
                _logger.Debug(@"{0} PID = 0x{1:X4} already registered for updates. Ignoring.", MethodBase.GetCurrentMethod().Name, pid); // to my log.
            }

            return retVal;
        }

        /// <summary>
        /// Removed all the registered updates.
        /// </summary>
        public void UnregisterAllUpdates()
        {
            _logger.Debug(@"{0} - enter.", MethodBase.GetCurrentMethod().Name); // to my log.
            namedUpdates.Clear();
            pidUpdates.Clear();
        }

        /// <summary>
        /// Checks for registered updates and returns an indication status flag.
        /// </summary>
        /// <param name="updateList">Out paramter list of available updates relevant to the caller and its registered interests.</param>
        /// <returns>True if updates are available.</returns>
        public bool CheckForUpdates(ref SyroTixList updateList)
        {
            bool retVal = false; // assume no updates.
            
            _logger.Debug(@"{0} - enter.", MethodBase.GetCurrentMethod().Name); // to my log.

            // first thing we need to do is to remove any preexisting log entries that did not expire naturally.
            this.PurgeInstallsNotFinished();

            // next, do the generic product updates on the named product registry...
            foreach (string productName in namedUpdates)
            {
                _logger.Debug(@"{0} - Checking for product updates, productName = {1}.", MethodBase.GetCurrentMethod().Name, productName); // to my log.
                this.CheckForProductUpdates(productName);
            }

            // next, we need to do the device specific product updates on the the pidUpdate registry...
            foreach (SyroTixDevice aDevice in pidUpdates)
            {
                uint pid = aDevice.pid;
                bool notSupported = false;
                _logger.Debug(@"{0} - Checking for device fimware updates, pid = 0x{1:X4}.", MethodBase.GetCurrentMethod().Name, pid); // to my log.
                this.CheckForDeviceUpdatesByPid(aDevice, out notSupported);
            }

            // Check for updates here.
            if (null != UpdaterWorkList.Current)
            {
                // retrieve any updates.
                retVal = (0 < UpdaterWorkList.Current.UpdatesRequired);
                if (retVal && null != updateList)
                {
                    _logger.Debug(@"{0} - Updates Required: start filling update list...", MethodBase.GetCurrentMethod().Name); // to my log.
                    updateList.Clear(); // clear out any preexisting list items.

                    // Add updates here...
                    foreach (UpdaterWorkItem item in UpdaterWorkList.Current.WorkList)
                    {
                        _logger.Debug(@"{0} - Adding update item: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.DisplayName); // to my log.
                        if (UpdaterWorkAction.Download == item.UpdateAction || UpdaterWorkAction.UpdateCached == item.UpdateAction)
                        {
                            String oldVersion = "0.0.0.0"; // if we can't get at it's there just say so.
                            
                            try
                            {
                                UpdaterWorkItem workItem = UpdaterWorkList.Previous.FindItem(item.UpdateItem);
                                if (null != workItem)
                                {
                                    oldVersion = workItem.UpdateItem.Version;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Debug(@"{0} - Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
                            }

                            // here the module name (item.UpdateItem.Name) maybe be in the form *RzXXX, so make sure  
                            // we send the old version so clients can bundle updates.
                            String moduleName = item.UpdateItem.Name;
                            if (moduleName.Equals(@"*RzService", StringComparison.CurrentCultureIgnoreCase))
                            {
                                moduleName = @"RzService";
                            }
                            if (moduleName.Equals("*Rzb.dll", StringComparison.CurrentCultureIgnoreCase))
                            {
                                moduleName = "Rzb.dll";
                            }


                            _logger.Debug(@"{0} - item.UpdateItem.DisplayName: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.DisplayName); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.Name: {1}...", MethodBase.GetCurrentMethod().Name, moduleName); // to my log.
                            _logger.Debug(@"{0} - oldVersion: {1}...", MethodBase.GetCurrentMethod().Name, oldVersion); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.Version: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.Version); // to my log.
                            _logger.Debug(@"{0} - item.UpdateAction: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateAction); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.Description: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.Description); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.ReleaseNotes: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.ReleaseNotes); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.RebootRequired: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.RebootRequired); // to my log.
                            _logger.Debug(@"{0} - item.UpdateItem.FileSize: {1}...", MethodBase.GetCurrentMethod().Name, item.UpdateItem.FileSize); // to my log.
                            updateList.Add(new SyroTixItem(moduleName, oldVersion, item.UpdateItem.Version, item.UpdateAction, item.UpdateItem.Description, item.UpdateItem.ReleaseNotes, item.UpdateItem.RebootRequired, item.UpdateItem.FileSize));
                        }
                    }
                }
                else
                {
                    _logger.Debug(@"{0} - no list of updates created or returned for this purpose.", MethodBase.GetCurrentMethod().Name); // to my log.
                }
            }
            else
            {
                _logger.Debug(@"{0} - no list of updates created or returned for this purpose.", MethodBase.GetCurrentMethod().Name); // to my log.
            }
            return retVal;
        }

        /// <summary>
        /// Performs all the registered and chekced for updates
        /// </summary>
        /// <returns>True if updates are starting.</returns>
        public bool PerformUpdates(SyroTixList updateList)
        {
            bool retVal = false;

            UpdaterWorkList current = UpdaterWorkList.Current;
            if (null == current || 0 == current.UpdatesRequired)
            {
                _logger.Debug(@"{0} - DRGB, you updated, but there are no updates here. Lodge a report with the dev team.", MethodBase.GetCurrentMethod().Name); // to my log.                
            }
            else if (string.IsNullOrEmpty(this.PathToUpdateManager) || !Directory.Exists(this.PathToUpdateManager))
            {
                _logger.Debug(@"{0} - update manager path not set (empty), or it points to a non extistent directory ({1}). Can't update.", MethodBase.GetCurrentMethod().Name, this.PathToUpdateManager); // to my log.                
            }
            else
            {
                // ok, we know where the updater is, now we should set it up so it has all we need to know to do its business...
                UpdaterWorkList workList = UpdaterWorkList.Current;
                if (null != workList)
                {
                    // first set them all up as what we want each one to do...
                    foreach (SyroTixItem updateItem in updateList)
                    {
                        try
                        {
                            UpdaterWorkItem workItem = workList.FindItem(updateItem.moduleName) ?? workList.FindItem(@"*" + updateItem.moduleName);
                            if (null != workItem)
                            {
                                if (workItem.UpdateAction != updateItem.action)
                                {
                                    workItem.UpdateAction = updateItem.action;
                                }
                                workItem.UpdateAction = updateItem.action; // make sure it remembers what you told it to do.
                                _logger.Debug(@"{0} - {1} = action {2}.", MethodBase.GetCurrentMethod().Name, workItem.UpdateItem.DisplayName, workItem.UpdateAction); // to my log.
                            }
                            else
                            {
                                _logger.Debug(@"{0} - {1} not found in work list.", MethodBase.GetCurrentMethod().Name, updateItem.moduleName); // to my log.
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(@"{0} - Exception: {1}.", MethodBase.GetCurrentMethod().Name, ex.ToString()); // to my log.
                        }
                    }

                    // then reset the counters to include any differences...
                    try
                    {
                        int actionsPending = (
                            from p in workList.WorkList
                            where ((p.UpdateAction == UpdaterWorkAction.Download) ||
                                   (p.UpdateAction == UpdaterWorkAction.UpdateCached))
                            select p).Count();
                        workList.UpdatesRequired = actionsPending;
                        workList.UpdatesCompleted = 0;
                        UpdaterWorkList.Current = workList;

                        // at this point, we need to confirm that we actually set things up so that the update manager 
                        // will actually need to do anything...
                        if (0 < UpdaterWorkList.Current.UpdatesRequired)
                        {
                            _logger.Debug(@"{0} - DRGB, Execute/Reload.", MethodBase.GetCurrentMethod().Name); // to my log.
                            bool gotLock = false;
                            try
                            {
                                Monitor.Enter(syncRoot, ref gotLock);

                                this.LaunchUpdateManager();
                                retVal = true;
                            }
                            finally
                            {
                                if (gotLock) Monitor.Exit(syncRoot);
                            }
                        }
                        else
                        {
                            _logger.Debug(@"{0} - No updates processed, but this was a test, maybe?", MethodBase.GetCurrentMethod().Name); // to my log.
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(@"{0} - Exception {1}.", MethodBase.GetCurrentMethod().Name, ex.ToString()); // to my log.
                    }
                }
                else
                {
                    _logger.Debug(@"{0} - can't get Current List... No work possible.", MethodBase.GetCurrentMethod().Name); // to my log.
                }
            }
            return retVal;
        }

        /// <summary>
        /// Launches the UpdateManager into a special "Uninstaller"/debug mode.
        /// </summary>
        private void LaunchUninstallManager()
        {
            try
            {
                _logger.Debug(@"{0} - called.", MethodBase.GetCurrentMethod().Name); // to my log.
                this.LaunchUpdateManager(this.callerToReload, @"/ZZZz", null, false); // just call ourselves directly, app will abort (immediately) if len < 4.
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - ERROR {1}.", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
            }
        }

        private void RelocateUninstallerItems(string uninstallerFolder)
        {
            _logger.Debug(@"{0} - called.", MethodBase.GetCurrentMethod().Name); // to my log.

            // this is the dst folder and the gather path is the path to the uinstallerFolder...

            // get the path to the folder here.
            string dstPath = GetUpdateManagerPath();
            string uninstallerDstPath = Path.Combine(Path.GetDirectoryName(dstPath), this.folderUninstaller);

            _logger.Debug(@"{0} - Source: {1} Destination: {2}", MethodBase.GetCurrentMethod().Name, uninstallerFolder, uninstallerDstPath); // to my log.
            
            // relocate...
            copyDirectory(uninstallerFolder, uninstallerDstPath);
        }

        /// <summary>
        /// Launches the update manager based on the callers PathFileName and Argument properties; not that no argumnet does happy dance.
        /// If there are no work items that need updating, we just return quietly and the pointers remain valid. Otherwise, we call the LaunchUpdateManager
        /// with the CalledToReload settings
        /// </summary>
        private void LaunchUpdateManager()
        {
            this.LaunchUpdateManager(this.CallerToReload, this.CallerToReloadArguments, this.ShutdownCallback, true);
        }

        /// <summary>
        /// Launches the update manager at the specified pathfilename with the argument(s) supplied in this call.
        /// </summary>
        /// <param name="arguments">Arguments to pass to the application.</param>
        private void LaunchUpdateManager(string arguments)
        {
            // real work happens elsewhere.
            this.LaunchUpdateManager(this.CallerToReload, arguments, this.ShutdownCallback, true);
        }

        /// <summary>
        /// Launches the update manager at the specified pathfilename with the argument(s) supplied in this call.
        /// </summary>
        /// <param name="arguments">Arguments to pass to the application.</param>
        private void LaunchUpdateManager(string arguments, LaunchUpdateManagerShutdownCallback shutdownCallback)
        {
            // real work happens elsewhere.
            this.LaunchUpdateManager(this.CallerToReload, arguments, shutdownCallback, true);
        }


        /// <summary>
        /// Launches the update manager at the specified pathfilename with the argument(s) supplied by the caller (that's
        /// not us........).
        /// </summary>
        /// <param name="callerToReload">Path to application to re-launch after updates.</param>
        /// <param name="arguments">Arguments to pass to the application.</param>
        private void LaunchUpdateManager(string callerToReload, string arguments, LaunchUpdateManagerShutdownCallback shutdownCallback, bool forceCopy)
        {
            try
            {
                UpdaterWorkList wl = UpdaterWorkList.Current;

                // if there is nothing for us to do... just abort and return quietly...
                if (0 == wl.UpdatesRequired)
                {
                    return;
                }

                wl.CallerToReload = callerToReload;
                wl.CallerToReloadArguments.Clear();
                wl.CallerToReloadArguments.Add(arguments); // because for the client, the update case, there is but one.
                UpdaterWorkList.Current = wl;

                string updaterPathFilename = this.GetUpdateManagerPath(forceCopy);
                if (null != updaterPathFilename)
                {
                    // feed args
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = updaterPathFilename;
                    info.Arguments = @" /s:" + Singleton<MainStorage>.Instance.Project.ToString();
                    if (!String.IsNullOrEmpty(this.Caption))
                    {
                        info.Arguments += @" /t:""" + this.Caption.Replace(@"""", @"\""") + @"""";
                    }
                    info.CreateNoWindow = true;
                    info.ErrorDialog = false;
                    info.UseShellExecute = false;

                    // ok, before we do this dirty business, let's give the caller a clean up chance.
                    if (null != shutdownCallback)
                    {
                        shutdownCallback();
                    }

                    Process.Start(info);
                    _logger.Debug(@"{0} - Starting UpdateManager.exe, now exiting current process...", MethodBase.GetCurrentMethod().Name); // to my log.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - Launch ERROR: {1}.", MethodBase.GetCurrentMethod().Name, ex); // to my log.
            }
        }

        /// <summary>
        /// Finds the path to the Update Manager, so we can determine what's the latest and greatest. Note
        /// that this call will also cause the path to change as we need to reflect what we replace.
        /// </summary>
        /// <returns>Null if none found, ortherwise the path, assuming it unified (has to) the executables name per its manifest.</returns>
        private string FindUpdateManager()
        {
            string pathToYouTM = String.Empty;

            try
            {
                string rzsoftFolder = "Ixtelin";
                string devSuiteFolder = "Ixtelin Update Manager";
                string updateFolder = "SyroTix";
                string installerFolder = "Installer";
                pathToYouTM = AppDomain.CurrentDomain.BaseDirectory;
                string updaterName = Path.ChangeExtension(this.filenameUpdateManager, @"exe");
                if (File.Exists(Path.Combine(pathToYouTM, updaterName)))
                {
                    // we are truly in the update manager path.
                }
                else
                {
                    // crap, somehow we ended up elsewhere, look for it, least for a hint......
                    pathToYouTM = String.Empty;
                    string[] probePath = new string[]
                    {
                        // two likely relativirt places, 32 bit and 32 on 64 bit platform.
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), rzsoftFolder, devSuiteFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), rzsoftFolder, devSuiteFolder, installerFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), rzsoftFolder, devSuiteFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), rzsoftFolder, devSuiteFolder, installerFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), rzsoftFolder, updateFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), rzsoftFolder, updateFolder, installerFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), rzsoftFolder, updateFolder),
                        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), rzsoftFolder, updateFolder, installerFolder),
                    };
                    foreach(String aPath in probePath)
                    {
                        if (File.Exists(Path.Combine(aPath, updaterName)))
                        {
                            pathToYouTM = aPath;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - ERROR {1}", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
            }
            if (String.Empty == pathToYouTM)
            {
                throw new DirectoryNotFoundException();
            }
            return pathToYouTM;
        }

        /// <summary>
        /// Orchestrates the relocation of the Update Manager executable to its temporary staging folder.
        /// Calls the RelocateUpdateManager helper.
        /// </summary>
        /// <returns></returns>
        private string GetUpdateManagerPath()
        {
            return this.RelocateUpdateManager(true);
        }

        private string GetUpdateManagerPath(bool forceCopy)
        {
            return this.RelocateUpdateManager(forceCopy);
        }

        /// <summary>
        /// Relocates the UpdateManager and all of its support files to a temporary directory such that the
        /// copies the user-based applications run won't be locked (so they can get replaced).
        /// </summary>
        /// <returns>Path to the executable.</returns>
        private string RelocateUpdateManager(bool forceCopy)
        {
            // do it only once or if asked to do it very time (useful when user click check for updates)
            if (null == dstUpdater || forceCopy)
            {
                dstUpdater = null;
                try
                {
                    _logger.Debug(@"{0} - --starting installer relocation--", MethodBase.GetCurrentMethod().Name); // to my log.

                    // main executable and support library name...
                    string updaterExeName = @"UpdateManager.exe";
                    _logger.Debug(@"{0} - updaterExeName = {1}.", MethodBase.GetCurrentMethod().Name, updaterExeName); // to my log.

                    // the source folder we find in this libraries current customized installation location.
                    string srcPath = this.PathToUpdateManager;
                    _logger.Debug(@"{0} - srcPath = {1}.", MethodBase.GetCurrentMethod().Name, srcPath); // to my log.

                    // the destination folder where the parent directory is always std temp, that's known.
                    string dstPath = Path.Combine(Path.GetTempPath(), @"RzRazor");
                    _logger.Debug(@"{0} - dstPath = {1}.", MethodBase.GetCurrentMethod().Name, dstPath); // to my log.

                    // the files we need to copy to assemble all that's needed.
                    string[] singles = new string[]
                    {
                        updaterExeName,
                        @"runt.uninstaller.10.0.2.exe",
                        @"de-DE.resources.dll",
                        @"en-US.resources.dll",
                        @"es-ES.resources.dll",
                        @"fr-FR.resources.dll",
                        @"SyroTix.dll",
                        @"UpdateManager.exe.config",
                        @"runtUpdater.xml",
                        @"log4net.config",
                        @"Ixtelin.Emily.Common.dll",
                        @"Ixtelin.Storage.dll",
                        @"SmartAssembly.HouseOfCards.dll",
                        @"Interop.rzdevicedllLib.dll",
                        @"log4net.dll",
                        @"Newtonsoft.Json.dll",
                        @"DotNetZip.dll",
                    };
                    _logger.Debug(@"{0} - singles = {1}.", MethodBase.GetCurrentMethod().Name, singles); // to my log.
                    string[] multiples = new string[]
                    {
                        @"ru-RU", 
                        @"en-US", 
                        @"it", 
                        @"ja", 
                        @"fr-FR", 
                        @"es-ES", 
                        @"de-DE", 
                    };
                    _logger.Debug(@"{0} - multiples = {1}.", MethodBase.GetCurrentMethod().Name, multiples); // to my log.

                    // make sure the destination path exists...
                    if (!Directory.Exists(dstPath))
                    {
                        _logger.Debug(@"{0} - creating temporary installer staging folder, dstPath = {1}.", MethodBase.GetCurrentMethod().Name, dstPath); // to my log.
                        Directory.CreateDirectory(dstPath); // don't fail, this call is graceful.
                    }
                    foreach (String aPath in singles)
                    {
                        string aSrc = @"", aDst = @"";
                        try
                        {
                            // the src/dst to relocate
                            aSrc = Path.Combine(srcPath, aPath);
                            aDst = Path.Combine(dstPath, aPath);

                            _logger.Debug(@"{0} - copying file [ {1}] to [ {2} ].", MethodBase.GetCurrentMethod().Name, aSrc, aDst); // to my log.
                            File.Copy(aSrc, aDst, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(@"{0} - copy failed. [ {1} ==> {2} ] : Exception {3}.", MethodBase.GetCurrentMethod().Name, aSrc, aDst, ex.Message); // to my log.             
                        }
                    }
                    foreach (String aPath in multiples)
                    {
                        string aSrc = @"", aDst = @"";
                        try
                        {
                            // the src/dst to relocate
                            aSrc = Path.Combine(srcPath, aPath);
                            aDst = Path.Combine(dstPath, aPath);

                            // copy this directory.....
                            this.copyDirectory(aSrc, aDst);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(@"{0} - directory copy failed. [ {1} ==> {2} ] : Exception {3}.", MethodBase.GetCurrentMethod().Name, aSrc, aDst, ex.Message); // to my log.             
                        }
                    }

                    // Singleton has to be handled seperately because it is an assembly within the UpdateManager which
                    // works independently
                    string singletFileName = @"SyroTix.dll";
                    string singletPath = @"Data";
                    if (!File.Exists(Path.Combine(dstPath, singletFileName)))
                    {
                        _logger.Debug(@"{0} - {1} not already in location, Copying it.", MethodBase.GetCurrentMethod().Name, singletFileName); // to my log.

                        // define the storage they chose at this time, though will taint the library and
                        // throw into fits of found/not found. Just make sure
                        StorageSpecification spec = new StorageSpecification();
                        spec.UserPreference = Storage_UserPreference.AllUsers;
                        spec.ProjectFolder = @"RzRazor";

                        // get the srcX.xxx and dstY.yyy as expanded path filenames.
                        srcPath = Path.Combine(spec.FolderName, singletPath);
                        string srcSinglet = Path.Combine(srcPath, singletFileName);
                        string dstSinglet = Path.Combine(dstPath, singletFileName);

                        _logger.Debug(@"{0} - copying file [ {1}] to [ {2} ].", MethodBase.GetCurrentMethod().Name, srcSinglet, dstSinglet); // to my log.
                        File.Copy(Path.Combine(srcPath, singletFileName), Path.Combine(dstPath, singletFileName));
                    }

                    dstUpdater = Path.Combine(dstPath, updaterExeName);
                    _logger.Debug(@"{0} - --ending installer relocation--", MethodBase.GetCurrentMethod().Name); // to my log.
                }
                catch (Exception ex)
                {
                    _logger.Debug(@"{0} - ERROR: {1}", MethodBase.GetCurrentMethod().Name, ex); // to my log.
                }
            }
            return dstUpdater;
        }

        /// <summary>
        /// Copies a directory and everything beneath it on disk in the source path to the defined source directory. Will restore the path if it has been removed.
        /// </summary>
        /// <param name="Src">Source path.</param>
        /// <param name="Dst">Destination path.</param>
        private void copyDirectory(string Src, string Dst)
        {
            // defualt these in case source is path.
            string aSrc = Src;
            string aDst = Dst;

            _logger.Debug(@"{0} - enter, Source = {1}, Destination = {2}", MethodBase.GetCurrentMethod().Name, Src, Dst); // to my log.

            try
            {
                // Make sure the destination directory has a trailing "\"...
                if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                    Dst += Path.DirectorySeparatorChar;

                // create the destination directory...
                if (!Directory.Exists(Dst)) Directory.CreateDirectory(Dst);

                // get the list of fs entries at source path...
                String[] fileSystemEntries = Directory.GetFileSystemEntries(Src);
                // foreach element at the source path...
                foreach (string element in fileSystemEntries)
                {
                    // Sub directories...
                    aSrc = element;
                    aDst = Dst + Path.GetFileName(element);
                    if (Directory.Exists(element))
                    {
                        // recurse...
                        copyDirectory(aSrc, aDst);
                    }
                    else
                    {
                        // Files in directory...
                        _logger.Debug(@"{0} - copying file [ {1}] to [ {2} ].", MethodBase.GetCurrentMethod().Name, aSrc, aDst); // to my log.
                        File.Copy(aSrc, aDst, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - directory copy failed. [ {1} ==> {2} ] : Exception {3}.", MethodBase.GetCurrentMethod().Name, aSrc, aDst, ex.Message); // to my log.             
            }
        }

        /// <summary>
        /// Callback used to validate the certificate in an SSL conversation
        /// </summary>
        /// <param name="sender">Assume the URI of the secure transaction.</param>
        /// <param name="certificate">The server certificate.</param>
        /// <param name="chain">SSL certificate chain.</param>
        /// <param name="policyErrors">The sum of the SSL policy errors in validating the SSL conversation.</param>
        /// <returns></returns>
        private Boolean ValidateRemoteCertificate(Object sender,
                                          X509Certificate certificate,
                                          X509Chain chain,
                                          SslPolicyErrors policyErrors)
        {
            return (policyErrors == SslPolicyErrors.None);
        }

        /// <summary>
        /// Method to retrieve the product versions from the specified ftp source.
        /// </summary>
        /// <param name="filename">FTP server filename</param>
        /// <returns></returns>
        private XDocument GetManifest(string filename)
        {
            XDocument productList = new XDocument();
            try
            {
                _logger.Debug(@"GetManifest - method called with param {0}.", filename); // to my log.

                // validate server certificates.
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                Uri aUri = new Uri(ftpHost + filename);
                FtpWebRequest aRequest = (FtpWebRequest)WebRequest.Create(aUri);
                aRequest.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                aRequest.EnableSsl = true;
                aRequest.Method = WebRequestMethods.Ftp.DownloadFile;

                // The response and its reader are closed when the download or the parse fails too.
                using (FtpWebResponse response = (FtpWebResponse)aRequest.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    String str = reader.ReadToEnd();
                    productList = XDocument.Parse(str);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, @"GetManifest - failed to retrieve any updates"); // to my log.    
            }

            return productList;
        }

        /// <summary>
        /// Downloads an update, reporting progress through the given callback.
        /// </summary>
        /// <param name="ixtelinUpdate">Update to retrieve from the server.</param>
        /// <param name="destinationPath">Local folder to put the downloaded file in.</param>
        /// <param name="downloadedFile">Path of the downloaded file, empty on failure.</param>
        /// <param name="progressCallback">Optional progress callback.</param>
        private void DownloadUpdateAsync(IxtelinUpdate ixtelinUpdate, String destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            _logger.Debug(@"{0} - method called.", MethodBase.GetCurrentMethod().Name); // to my log.

            downloadedFile = String.Empty;

            this.HTTPDownloadAsync(ixtelinUpdate, destinationPath, out downloadedFile, progressCallback);
        }

        /// <summary>
        /// Downloads the ixtelin update from the server. Do NOT call for bulk download. Call once per update download.
        /// </summary>
        /// <param name="ixtelinUpdate">Ixtelin Update object to retrieve from the server</param>
        /// <param name="localPath">local path to where to put the downloaded file</param>
        private void DownloadUpdate(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            downloadedFile = String.Empty;

            this.HTTPDownloadAsync(ixtelinUpdate, localPath, out downloadedFile, null);
        }

        private void FTPDownloadBuffered(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string remoteFile = ixtelinUpdate.FileName;

            downloadedFile = String.Empty;

            _logger.Debug(@"Downloading update " + remoteFile); // to my log.

            FileStream targetStream = null;
            BinaryWriter writer = null;
            Stream responseStream = null;

            try
            {                
                // Create the ftpUri
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                Uri fileUri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);
                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(fileUri);
                ftpRequest = (FtpWebRequest)WebRequest.Create(fileUri);
                ftpRequest.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                // Set request attributes
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = false;
                ftpRequest.EnableSsl = true;
                ServicePoint sp = ftpRequest.ServicePoint;
                sp.ConnectionLimit = 2;
                _logger.Debug(@"FTP-ftpURI :ftp://ftp.updates.example/" + remoteFile); // to my log.

                // get the response
                FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse();

                // start the local file
                String localFile = CombineWithinFolder(localPath, remoteFile);
                targetStream = new FileStream(localFile, FileMode.Create);
                writer = new BinaryWriter(targetStream);

                // get the response stream and the file length
                int tmpSegment = 0x1000000; //16 MB
                byte[] buffer = new byte[tmpSegment];
                Int32 bytesRead = 0;
                
                responseStream = response.GetResponseStream();

                int tmpReadStream = 0;

                while ((tmpReadStream = responseStream.Read(buffer, bytesRead, 4096)) > 0)
                {
                    bytesRead += tmpReadStream; // 4096

                    if (bytesRead + 4096 > tmpSegment)
                    {
                        writer.Write(buffer, 0, bytesRead);
                        bytesRead = 0;
                    }
                }

                // if we have more
                if (bytesRead > 0)
                {
                    writer.Write(buffer, 0, bytesRead);
                }

                downloadedFile = localFile;
            }
            catch (Exception ex)
            {
                _logger.Debug(@"failed to retrieve update '" + remoteFile + "'. Message = " + ex.Message); // to my log.
            }
            finally
            {
                if (null != responseStream) responseStream.Close();
                if (null != writer) writer.Close();
                if (null != targetStream) targetStream.Close();
            }
        }

        /// <summary>
        /// Downloads the ixtelin update from the server. Do NOT call for bulk download. Call once per update download.
        /// </summary>
        /// <param name="ixtelinUpdate">Ixtelin Update object to retrieve from the server</param>
        /// <param name="localPath">local path to where to put the downloaded file</param>
        private void FTPDownload(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string remoteFile = ixtelinUpdate.FileName;

            downloadedFile = String.Empty;

            // log download start
            _logger.Debug(@"Downloading update " + remoteFile); // to my log.

            try
            {
                // Create the ftpUri
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                Uri fileUri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);
                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(fileUri);
                ftpRequest = (FtpWebRequest)WebRequest.Create(fileUri);
                ftpRequest.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                // Set request attributes
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = false;
                ftpRequest.EnableSsl = true;
                ServicePoint sp = ftpRequest.ServicePoint;
                sp.ConnectionLimit = 2;

                _logger.Debug(@"FTP-ftpURI :ftp://ftp.updates.example/" + remoteFile); // to my log.

                FtpWebResponse response = null;
                try
                {
                    // Assign FTP response to attribute response
                    response = (FtpWebResponse)ftpRequest.GetResponse();
                    _logger.Debug(@"FTP command sent on. Going to download file " + remoteFile); // to my log.

                    try
                    {
                        try
                        {
                            Stream fileStream = response.GetResponseStream();
                            _logger.Debug(@"Download Complete, status {0}", response.StatusDescription.Trim()); // to my log.
                            _logger.Debug(@"Downloaded " + remoteFile); // to my log.

                            try
                            {
                                BinaryReader reader = new BinaryReader(fileStream);
                                try
                                {
                                    String path = CombineWithinFolder(localPath, remoteFile);
                                    _logger.Debug(@"Writing the file to " + path); // to my log.

                                    // open a filestream to the path
                                    try
                                    {
                                        BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Create));

                                        try
                                        {
                                            // write all of the bytes to the stream
                                            int bufferSize = 16384;
                                            byte[] byteBuffer = new byte[bufferSize];
                                            int totalBytes = 0;
                                            int loopCount = 0;

                                            int bytesRead = fileStream.Read(byteBuffer, 0, bufferSize);
                                            while (bytesRead > 0)
                                            {
                                                loopCount++;
                                                totalBytes += bytesRead;

                                                writer.Write(byteBuffer, 0, bytesRead);
                                                bytesRead = fileStream.Read(byteBuffer, 0, bufferSize);

                                                System.Console.Write("#: {0}   #bytes written this round: {1}", loopCount, totalBytes);
                                            }

                                            System.Console.WriteLine("#: {0}   #bytes written this round: {1}", loopCount, totalBytes);

                                            downloadedFile = path;

                                        }
                                        finally
                                        {
                                            if (writer != null) writer.Dispose();
                                        }
                                        _logger.Debug(@"Download complete to " + path); // to my log.
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Debug(@"Download failed to '" + path + "'. Message = " + ex.Message); // to my log.
                                    }
                                    System.Console.Write("");
                                }
                                finally
                                {
                                    if (reader != null) reader.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Debug(@"failed to retrieve update '" + remoteFile + "'. Message = " + ex.Message); // to my log.
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(@"failed to open the download stream for '" + remoteFile + "'. Message = " + ex.Message); // to my log.
                        }
                    }
                    finally
                    {
                        response.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(@"failed to retrieve update '" + remoteFile + "'. Message = " + ex.Message); // to my log.
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"failed to retrieve update '" + remoteFile + "'. Message = " + ex.Message); // to my log.
            }
        }

        /// <summary>
        /// Combines a folder and a file name, making sure the result stays inside that folder.
        /// </summary>
        /// <param name="folder">Local folder.</param>
        /// <param name="fileName">File name to place inside the folder.</param>
        /// <returns>The combined path.</returns>
        private static string CombineWithinFolder(string folder, string fileName)
        {
            string combined = Path.Combine(folder, fileName);
            string baseFull = Path.GetFullPath(String.IsNullOrEmpty(folder) ? @"." : folder);
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseFull, fileName));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(@"The file name '" + fileName + @"' points outside of the folder '" + folder + @"'.");
            }
            return combined;
        }

        private void DownloadProgressCallback(Object sender, DownloadProgressChangedEventArgs args)
        {
            // Display the progress.
            IxtelinDownloadDetails details = (IxtelinDownloadDetails)args.UserState;
            _logger.Debug(@"{0} - ProgressPercent: {1} , BytesReceived: {2} , TotalBytesToReceive: {3}", MethodBase.GetCurrentMethod().Name, args.ProgressPercentage, args.BytesReceived, args.TotalBytesToReceive); // to my log.
        }

        private void DownloadCompletionCallback(Object sender, AsyncCompletedEventArgs args)
        {
            IxtelinDownloadDetails details = (IxtelinDownloadDetails)args.UserState;
            AutoResetEvent waitPoint = details.CompletedEvent; // the event signaling we are done.

            _logger.Debug(@"{0} - Event{1}", MethodBase.GetCurrentMethod().Name, (args.Cancelled || args.Error != null) ? @" Signaled. Indicating NOT Success." : @", Signaled. Indicating Success"); // to my log.
            details.Cancelled = args.Cancelled;
            details.Error = args.Error;
            waitPoint.Set();
        }

        private bool HTTPDownloadAsync(IxtelinUpdate ixtelinUpdate, string destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            // assume we are using the "original" file name if one was setup in the manifest.
            string remoteFile = ixtelinUpdate.OriginalFileName;

            // if we don't have one assume its the same so we can still download something remotely
            // named differently than it is locally (which is what we want)
            if (String.IsNullOrEmpty(remoteFile))
            {
                remoteFile = ixtelinUpdate.FileName;
            }

            downloadedFile = String.Empty;

            _logger.Debug(@"{0} - Downloading update '{1}'.", MethodBase.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL); // to my log.

            using (WebClient webClient = new WebClient())
            {
                try
                {
                    IxtelinDownloadDetails ixtelinDownload = new IxtelinDownloadDetails(new AutoResetEvent(false));

                    // hook the certificate validation
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                    // log download start
                    _logger.Debug(@"{0} - Downloading update '{1}'.", MethodBase.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL); // to my log.

                    // set headers like agent.
                    webClient.Headers[@"User-Agent"] = downloadHeaders;

                    RequestCachePolicy policy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    webClient.CachePolicy = policy;

                    _logger.Debug(@"{0} - Setting request-response policy.", MethodBase.GetCurrentMethod().Name); // to my log.

                    // plug the callbacks
                    if (null == progressCallback)
                    {
                        progressCallback = this.DownloadProgressCallback;
                    }
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(progressCallback);
                    webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletionCallback);

                    ixtelinDownload.DownloadPath = CombineWithinFolder(destinationPath, remoteFile);
                    try
                    {
                        if (!Directory.Exists(destinationPath))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        else if (File.Exists(ixtelinDownload.DownloadPath))
                        {
                            File.Delete(ixtelinDownload.DownloadPath);
                        }
                    }
                    catch
                    {
                    }

                    _logger.Debug(@"{0} - Going to download file '{1}'.", MethodBase.GetCurrentMethod().Name, ixtelinDownload.DownloadPath); // to my log.

                    // before...
                    DateTime before = DateTime.Now;

                    webClient.DownloadFileAsync(new Uri(ixtelinUpdate.DownloadURL), ixtelinDownload.DownloadPath, ixtelinDownload); // callbacks signals end through ixtelinDownload.

                    ixtelinDownload.CompletedEvent.WaitOne(); // block until callback says were done.
                    
                    TimeSpan elapsed = DateTime.Now.Subtract(before);

                    bool success = ((false == ixtelinDownload.Cancelled) && (null == ixtelinDownload.Error));
                    if (!success)
                    {
                        // reporting why not.
                        if (ixtelinDownload.Cancelled)
                        {
                            _logger.Debug(@"{0} - We timed out? Operation was cancelled, deleting...", MethodBase.GetCurrentMethod().Name); // to my log.
                        }
                        else if (null != ixtelinDownload.Error)
                        {
                            _logger.Debug(@"Unexpected Error: '{0}',  deleting...", (ixtelinDownload.Error).ToString()); // to my log.
                        }
                        _logger.Debug(@"{0} - The download of '{1}' did not complete and may not have even started, deleting...", MethodBase.GetCurrentMethod().Name, downloadedFile); // to my log.
                        // then kick it in the head and sweep it under the rug...
                        try
                        {
                            File.Delete(ixtelinDownload.DownloadPath);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(@"{0} - The file we couldn't download did not exist: '{1}' and came with the Exception: {2}. No worries.", MethodBase.GetCurrentMethod().Name, downloadedFile, ex.ToString()); // to my log.
                        }
                    }
                    else
                    {
                        if (File.Exists(ixtelinDownload.DownloadPath))
                        {
                            _logger.Debug(@"{0} - Download succeeded.", MethodBase.GetCurrentMethod().Name); // to my log.    
                            downloadedFile = ixtelinDownload.DownloadPath;
                        }
                        else
                        {
                            _logger.Debug(@"{0} - We got a success callback, but the file '{1}' still doesn't exist. Reporrting not found!", MethodBase.GetCurrentMethod().Name, ixtelinDownload.DownloadPath); // to my log.
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(@"{0} - The download method did not complete, and generated the following error: {1}", MethodBase.GetCurrentMethod().Name, ex.ToString()); // to my log.
                }
            }

            return (String.Empty != downloadedFile);
        }

        /// <summary>
        /// Downloads the ixtelin update from the server. Do NOT call for bulk download. Call once per update download.
        /// </summary>
        /// <param name="ixtelinUpdate">Ixtelin Update object to retrieve from the server</param>
        /// <param name="localPath">local path to where to put the downloaded file</param>
        private void HTTPDownload(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string remoteFile = ixtelinUpdate.OriginalFileName;

            if (String.IsNullOrEmpty(remoteFile))
            {
                remoteFile = ixtelinUpdate.FileName;
            }

            downloadedFile = String.Empty;

            _logger.Debug(@"Downloading update " + ixtelinUpdate.DownloadURL); // to my log.

            using (WebClient webClient = new WebClient())
            {
                try
                {
                    // hook the certificate validation
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                    // log download start
                    _logger.Debug(@"Downloading update '{0}'.", ixtelinUpdate.DownloadURL); // to my log.

                    // set headers like agent.
                    webClient.Headers[@"User-Agent"] = downloadHeaders;

                    RequestCachePolicy policy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    webClient.CachePolicy = policy;

                    DateTime before = DateTime.Now;
                    byte[] b = webClient.DownloadData(ixtelinUpdate.DownloadURL);
                    TimeSpan elapsed = DateTime.Now.Subtract(before);

                    if (!Directory.Exists(localPath))
                    {
                        Directory.CreateDirectory(localPath);
                    }

                    downloadedFile = CombineWithinFolder(localPath, remoteFile);
                    try
                    {
                        if (File.Exists(downloadedFile))
                        {
                            File.Delete(downloadedFile);
                        }
                    }
                    catch
                    {
                    }
                    File.WriteAllBytes(downloadedFile, b);

                    int kb = (b.Length / 1000);
                    int kbps = (kb / (int)(1 + elapsed.TotalSeconds));

                    _logger.Debug(@"Downloaded {0} bytes ({1} seconds, {2} kbps)", b.Length, elapsed.TotalSeconds, kbps); // to my log.
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, @"failed to download the update!"); // to my log.
                }
            }

            if (!String.IsNullOrEmpty(downloadedFile))
            {
                if (!File.Exists(downloadedFile))
                {
                    _logger.Debug(@"Failed to download the file {0}", downloadedFile); // to my log.
                    downloadedFile = String.Empty;
                }
            }
        }

        /// <summary>
        /// Returns true if an update is pending
        /// </summary>
        /// <param name="productName">name of the product that will update</param>
        private bool CheckForProductUpdates(string productName)
        {
            List<IxtelinUpdate> updateList = null;
            return this.CheckForProductUpdates(productName, out updateList);
        }

        /// <summary>
        /// Returns true if an update is pending, along with the updateList
        /// </summary>
        /// <param name="productName">name of the product that will update</param>
        /// <param name="updateList">list of available updates</param>
        private bool CheckForProductUpdates(string productName, out List<IxtelinUpdate> updateList)
        {
            bool updatesPending = false;
            updateList = null;

            try
            {
                updateList = this.GetUpdateList(productName);
                if (null != updateList && 0 != updateList.Count)
                {
                    updatesPending = UpdaterWorkList.IsUpdatePending(updateList, 0);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, @"finished product update check"); // to my log.
            }

            return updatesPending;
        }

        /// <summary>
        /// Returns true if an update is pending, false if no updates or the device wasn't found
        /// </summary>
        /// <param name="device">Device to check for updates on, its product ID must be unique</param>
        /// <param name="notSupported">out: true if the device is not supported by the FSM server</param>
        private bool CheckForDeviceUpdatesByPid(SyroTixDevice device, out bool notSupported)
        {
            List<IxtelinUpdate> updateList = null;
            return this.CheckForDeviceUpdatesByPid(device, out notSupported, out updateList);
        }

        /// <summary>
        /// Returns true if an update is pending, false if no updates or the device wasn't found
        /// </summary>
        /// <param name="pDevice">Device to check for updates on, its product ID must be unique</param>
        /// <param name="notSupported">out: true if the device is not supported by the FSM server</param>
        /// <param name="updateList">out: list of updates</param>
        private bool CheckForDeviceUpdatesByPid(SyroTixDevice pDevice, out bool notSupported, out List<IxtelinUpdate> updateList)
        {
            bool updatesPending = false;
            uint pid = pDevice.pid;
            uint devicePid = pid;
            notSupported = true;
            updateList = null;
            try
            {
                // no call this to get the real dev id cause some firmwares may not respond to version requests
                if (IXTELIN_BOOTLOADER_PID == pid)
                {
                    _logger.Debug(@"{0} - Going to get VDevID for bootloader.", MethodBase.GetCurrentMethod().Name); // to my log.
                    try
                    {
                        devicePid = DeviceInfoUtil.GetBootloaderDeviceInfo(IXTELIN_VENDOR_ID, pid);
                        _logger.Debug(@"{0} - Bootloader VDevID = {1}.", MethodBase.GetCurrentMethod().Name, devicePid); // to my log.
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(@"{0} - VDevID error is {1}.", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
                    }
                }

                IxtelinDevice device = new IxtelinDevice(IXTELIN_VENDOR_ID, devicePid);

                updateList = this.GetUpdateList(device);

                if (0 == updateList.Count)
                {
                    notSupported = true;
                    updatesPending = false;
                }
                else
                {
                    notSupported = false;
                    // New fw query for updates
                    updatesPending = UpdaterWorkList.IsUpdatePendingWithFWVersion(updateList, pDevice.pid, pDevice.GetFirmwareVersion());
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(@"{0} - the update check failed. Message: {1}", MethodBase.GetCurrentMethod().Name, ex.Message); // to my log.
            }

            return updatesPending;
        }

        /// <summary>
        /// Returns whether the given device with the given version has updates
        /// </summary>
        /// <param name="device">device to get information about</param>
        private List<IxtelinUpdate> GetUpdateList(IxtelinDevice device)
        {
            return this.GetHTTPUpdates(device);
        }

        #region FTP methods shouldn't be used very soon

        private List<IxtelinUpdate> GetFTPUpdates(IxtelinDevice device)
        {
            // we use vid 1532 for most of our stuff...
            string manifest = string.Format(@"c/{0}/f/{1}.xml", device.VID, device.PID);

            // we grab an xml file using the manifest
            XDocument document = this.GetManifest(manifest);

            return IxtelinUpdate.ParseModuleList(document);
        }

        #endregion

        private List<IxtelinUpdate> GetHTTPUpdates(IxtelinDevice device)
        {
            List<IxtelinUpdate> returnList = new List<IxtelinUpdate>();

            // New HTTP call
            Platform ixtelinPlatform = new Platform(Platforms.Windows);
            COPRequest copRequest = Singleton<COPManager>.Instance.GetSyncRequest(device, ixtelinPlatform);
            XDocument result = copRequest.Execute();

            if (copRequest.Success)
            {
                // update LastServerCheck IP and time every time we make a hit here
                UpdaterWorkList.UpdateServerInfo(System.DateTime.Now, copRequest.StatusResponse.RequestStatus.ServerIP);

                // Parse response and get what value?
                IEnumerable<XElement> productLists = result.Descendants(@"ProductList");
                foreach (XElement product in productLists.Descendants(@"Product"))
                {
                    XElement productPid = product.Element(@"WPID");
                    if (null != productPid)
                    {
                        if (productPid.Value == device.PID.ToString())
                        {
                            IEnumerable<XElement> urlLists = product.Descendants(@"DownloadURLs").Descendants(@"DownloadURL");
                            foreach (XElement downloadUrl in urlLists)
                            {
                                string manifestURL = downloadUrl.Element(@"URL").Value;
                                string manifestResult = this.emilyDownload(manifestURL);
                                if (string.IsNullOrEmpty(manifestResult))
                                {
                                    _logger.Debug(@"returning no updates"); // to my log.
                                    continue; // try the next one a
                                }

                                XDocument aResult = XDocument.Parse(manifestResult);
                                _logger.Debug(@"manifest: {0}", aResult.ToString()); // to my log.

                                IxtelinUpdate.AddModules(returnList, aResult);
                            }
                        }
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Returns whether the given product needs an update
        /// </summary>
        /// <param name="productName">product name to check</param>
        private List<IxtelinUpdate> GetUpdateList(string productName)
        {
            return this.GetHTTPUpdates(productName);
        }

        #region FTP methods not likely to be used

        private List<IxtelinUpdate> GetFTPUpdates(string productName)
        {
            // Okay, we don't know anything, check the manifest
            List<IxtelinUpdate> returnList = new List<IxtelinUpdate>();
            string manifest = string.Format(@"v/{0}.xml", productName);

            // we grab an xml file using the manifest
            XDocument document = this.GetManifest(manifest);

            if (null != document)
            {
                returnList = IxtelinUpdate.ParseModuleList(document);
            }

            return returnList;
        }

        #endregion

        private List<IxtelinUpdate> GetHTTPUpdates(string productName)
        {
            List<IxtelinUpdate> returnList = new List<IxtelinUpdate>();

            // New HTTP call
            Platform ixtelinPlatform = new Platform(Platforms.Windows);
            COPRequest copRequest = Singleton<COPManager>.Instance.GetProductRequest(productName, ixtelinPlatform);
            XDocument result = copRequest.Execute();

            if (copRequest.Success)
            {
                // update LastServerCheck IP and time every time we make a hit here
                UpdaterWorkList.UpdateServerInfo(System.DateTime.Now, copRequest.StatusResponse.RequestStatus.ServerIP);

                // Parse response and get what value?
                IEnumerable<XElement> urlLists = result.Descendants(@"DownloadURLs").Descendants(@"DownloadURL");
                foreach (XElement downloadUrl in urlLists)
                {
                    string manifestURL = downloadUrl.Element(@"URL").Value;
                    string manifestResult = this.emilyDownload(manifestURL);
                    if (string.IsNullOrEmpty(manifestResult))
                    {
                        _logger.Debug(@"returning no updates"); // to my log.
                        continue; // try the next one a
                    }

                    XDocument aResult = XDocument.Parse(manifestResult);
                    _logger.Debug(@"manifest: {0}", aResult.ToString()); // to my log.

                    IxtelinUpdate.AddModules(returnList, aResult);
                }
            }

            return returnList;
        }

        private List<IxtelinUpdate> decodeProductInfo(XDocument copResult)
        {
            List<IxtelinUpdate> returnList = new List<IxtelinUpdate>();

            // get all the product file lists
            ProductGetResponse productResponse = new ProductGetResponse(copResult);

            foreach (string downloadURL in productResponse.DownloadURLs)
            {
                string result = this.emilyDownload(downloadURL);
                XDocument aResult = XDocument.Parse(result);
                _logger.Debug(@"URL '{0}' Result '{1}'", downloadURL, aResult.ToString()); // to my log.

                IxtelinUpdate.AddModules(returnList, aResult);
            }

            return returnList;
        }

        private XDocument getModuleInfo(XElement moduleElement)
        {
            XDocument returnMetadata = null;

            try
            {
                XElement downloadURL = moduleElement.Element(@"ModuleFileName");
                if (null != downloadURL)
                {
                    string result = this.emilyDownload(downloadURL.Value);
                    returnMetadata = XDocument.Parse(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, @"Failed to download manifest"); // to my log.
            }

            return returnMetadata;
        }

        private string emilyDownload(String downloadURL)
        {
            string downloadResult = null;

            using (WebClient webClient = new WebClient())
            {
                try
                {
                    _logger.Debug(@"Downloading update '{0}'.", downloadURL); // to my log.

                    // set headers like agent.
                    webClient.Headers[@"User-Agent"] = this.downloadHeaders;

                    downloadResult = webClient.DownloadString(downloadURL);

                } catch (Exception ex)
                {
                    _logger.Debug(ex, @"failed to download the update!"); // to my log.                    
                    downloadResult = null;
                }
            }
            return downloadResult;
        }

        private XDocument getProductInfo(ProductFile product)
        {
            XDocument returnProduct = null;

            string result = this.emilyDownload(product.DownloadURL);
            if (!String.IsNullOrEmpty(result)) returnProduct = XDocument.Parse(result);

            return returnProduct;
        }

        public void PurgeInstallsNotFinished()
        {
            // using the work list as our holding container until we know what we expect to get from the client, we
            // keep only the Complete or Successful list items in the current list.
            UpdaterWorkList workList = UpdaterWorkList.Current;
            if (null != workList)
            {
                List<UpdaterWorkItem> completeList = (
                    from p in workList.WorkList
                    where ((p.UpdateResult == UpdaterWorkResult.Succeeded) ||
                           (p.UpdateResult == UpdaterWorkResult.Complete))
                    select p).ToList();

                // ok, start over if in fact none remain...
                workList.WorkList = completeList;
                workList.UpdatesCompleted = 0;
                workList.UpdatesRequired = 0;
                workList.UpdateResult = UpdaterOverallResult.Succeeded;
                UpdaterWorkList.Current = workList;
            }
        }

        #region class members

        /// <summary>
        /// Definition of a private class to manage updates to Ixtelin CoP devices.
        /// </summary>
        private sealed class SyroTixDevice : IEquatable<SyroTixDevice>
        {
            /// <summary>
            /// Static class logger (i.e. static to this physical instance even before being instantiated, which for this class
            /// is not)
            /// </summary>
            private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Public Product ID member
            /// </summary>
            public uint pid;

            /// <summary>
            /// Valid Firmware version of the device within it's CoP context. Since this does not change easily once set,
            /// this is initialized at a known value in the constructor and only read as required by the accessor.
            /// </summary>
            private string _firmwareVersion = "0.0.0.0";

            /// <summary>
            /// Querys the attached firmware version for it's firmware and returns it, if possibel. This version
            /// will represent the untouched response from the firmware.
            /// </summary>
            /// <returns>[dec.dec.dec.dec] dot delimited version on success, null on failure.</returns>
            public string GetFirmwareVersion()
            {
                // Special case??? some devoies just don't have a valid firmware query repsonse, particially venus.
                if (this.pid == IxtelinPlugin.VenusPID)
                {
                    _firmwareVersion = "0.0.0.0";
                }

                // do not query it/fetch it again if we already know what it is.
                string retVal = null;
                if (@"0.0.0.0" == _firmwareVersion)
                {
                    // Try it...
                    if (UpdaterWorkList.GetFirmwareVersion(IXTELIN_VENDOR_ID, this.pid, ref retVal))
                    {
                        _logger.Debug(@"{0} - success retriving firmware version for pid = {1}, version = {2}", MethodBase.GetCurrentMethod().Name, pid, retVal); // to my log.
                        _firmwareVersion = retVal;
                    }
                    else
                    {
                        _logger.Debug(@"{0} - no firmware version retrived for pid = {1}", MethodBase.GetCurrentMethod().Name, pid); // to my log.
                    }
                }
                return _firmwareVersion;
            }

            /// <summary>
            /// Instantiates a new object of this type.
            /// </summary>
            /// <param name="aPid">Valid Universal PID to manage.</param>
            public SyroTixDevice(uint aPid)
            {
                this._firmwareVersion = @"0.0.0.0";
                this.pid = aPid;
            }

            /// <summary>
            /// Determines whether the current instance is logically identical to the designated
            /// other instance based on its device ID.
            /// </summary>
            /// <param name="other">Alternative instance to test.</param>
            /// <returns>True if this and the other share the same device ID.</returns>
            public bool Equals(SyroTixDevice other)
            {
                return (this.pid == other.pid);
            }
        }

        #endregion

        #region Delegate Definitions
        public delegate void LaunchUpdateManagerShutdownCallback();
        #endregion Delegate Definitions
    }
}
