#region Imports
using System;
using System.Reflection;
using System.Threading;
using System.IO;

using Ixtelin.WoWAddOnSyncing;
using Ixtelin.WoWAddOnSyncing.Properties;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.Emily;
using Ixtelin.Emily.Common;

using Microsoft.Win32;
#endregion

namespace Ixtelin.WoWAddOnSyncing {
	/// <summary>
	/// Runs a dedicated thread that sleeps on readytoRun and, when a check is flagged, brings the
	/// signed-in user's settings and the add-on into step.
	/// </summary>
	public class WoWSyncModule : ModuleBase {
		private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private Thread				_wowThread;			//!< Holds the thread for this module
		
		private IModuleController	_controller;		//!< The Emily ModuleController
		private ModuleInfo			_moduleInfo;		//!< The moduleInfo file from the Module.xml file distributed with the module
		
		private Boolean				userIsLoggedIn			= false;
		private FileSystemWatcher	userSettingsWatcher;				// watches for changes to Ixtelin settings folder and we need to check whether our settings are in sync with WoW AddOns
		private WoWSyncAddOnNaga	nagaSync				= null;
		private object				nagaSyncLock			= new object();	// a check and a sign-out use nagaSync one at a time

		#region overridden methods from base
		/// <summary>
		/// This function is called from the Thread that instantiates a new module from its DLL during startup. It
		/// is called prior to the thread for the module being called.
		/// </summary>
		/// <param name="controller">An IModuleController that represents the Emily services available to you</param>
		/// <param name="moduleInfo">The values from the Module.xml file that describes this module</param>
		/// 
		public override void Init(IModuleController controller, ModuleInfo moduleInfo) {
			_logger.Debug("{0}: Begin Init. WoWSyncModule loaded from {1}", MethodBase.GetCurrentMethod().Name, moduleInfo.DLLLoadPath);
			this._controller	= controller;
			this._moduleInfo	= moduleInfo;

			readytoRun			= new AutoResetEvent(false);
			// keepRunning must be true before the thread starts, or the loop in Run exits at once.
			keepRunning			= true;
			readytoRun.Reset();

			_wowThread			= new Thread(Run);
			_wowThread.Name		= "WoWSync";
			_wowThread.Start();
			_logger.Debug("{0}: Init completed", MethodBase.GetCurrentMethod().Name);
		}

		/// <summary>
		/// Shutdown is called by Emily when Emily is shutting (or restarting, which means to shut down and relaunch
		/// eventually) down. 
		/// </summary>
		public override void Shutdown() {
			_logger.Debug("{0}: Begin shutdown", MethodBase.GetCurrentMethod().Name);
			// Clear the flag before signalling so the woken thread sees false and leaves its loop.
			// Join then waits until the event handlers have been removed.
			keepRunning		= false;
			readytoRun.Set();
			_wowThread.Join();
			_logger.Debug("{0}: Shutdown completed", MethodBase.GetCurrentMethod().Name);
		}

		public override void DeviceAdded(uint vid, uint pid, int handle) {
			_logger.Debug("{0}: Device added: vid [{1}] pid [{2}] handle [{3}]", MethodBase.GetCurrentMethod().Name, vid, pid, handle);
		}

		public override void DeviceRemoved(uint vid, uint pid, int handle) {
			_logger.Debug("{0}: Device removed: vid [{1}] pid [{2}] handle [{3}]", MethodBase.GetCurrentMethod().Name, vid, pid, handle);
		}

		#endregion


		#region WowModule
		private AutoResetEvent	readytoRun					{ get; set; }
		private Boolean			keepRunning					{ get; set; }
		private bool			checkUserSettingsChange		{ get; set; }

		/// <summary>
		/// This is the thread procedure of this module's thread. It sets up all of our event 
		/// listeners for chnages to WoW and Emily. And, it checks for changes to WoW settings when a change
		/// in User Settings is detected.
		/// </summary>
		private void Run() {
			try {
				_logger.Debug("{0}: Entering {1} thread", MethodBase.GetCurrentMethod().Name, _wowThread.Name);
				MainStorage.Instance.LoginComplete			+= new LoginComplete(EmilyLoginHandler);
				MainStorage.Instance.LogoutBegin			+= new LogoutBegin(EmilyLogoutBegin);
				MainStorage.Instance.LogoutComplete			+= new LogoutComplete(EmilyLogoutComplete);

				// Sign-in state is taken from the current user, because LoginComplete may have
				// fired before the handlers above were attached.
				userIsLoggedIn	= !(null == MainStorage.Instance.CurrentUser);
				checkUserSettingsChange		= userIsLoggedIn;
				SetupUserSetttingsFolderWatcher();

				try {
					_logger.Debug("{0}: Entering thread loop", MethodBase.GetCurrentMethod().Name);
					while (keepRunning) {
						// A check needs both the flag and all four settings files. If a file is
						// missing the flag stays set, and the check is retried on the next wake.
						if (checkUserSettingsChange && CheckForAllSettingsFiles()) {	// make sure this has not been turned off during the loop
							// The watcher is paused during the check so that files written by the
							// check do not trigger another one. It is turned back on only if a
							// user is still signed in.
							userSettingsWatcher.EnableRaisingEvents = false;
							DoCheckUserSettings();
							userSettingsWatcher.EnableRaisingEvents = userIsLoggedIn;
						}
						// AutoResetEvent merges several Set calls made before this wait into a
						// single wake.
						readytoRun.WaitOne();
					}
				}
				catch (Exception e) {
					_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
				}
				finally {
					_logger.Debug("{0}: Leaving thread loop", MethodBase.GetCurrentMethod().Name);
					// Removing with new delegate instances works because delegates compare equal
					// by target and method.
					MainStorage.Instance.LoginComplete		-= new LoginComplete(EmilyLoginHandler);
					MainStorage.Instance.LogoutBegin		-= new LogoutBegin(EmilyLogoutBegin);
					MainStorage.Instance.LogoutComplete		-= new LogoutComplete(EmilyLogoutComplete);
					// The settings folder watcher stops with the module thread.
					if (userSettingsWatcher != null) {
						userSettingsWatcher.EnableRaisingEvents	= false;
						userSettingsWatcher.Dispose();
					}
				}
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
			} finally {
				_logger.Debug("{0}: Leaving {1} thread", MethodBase.GetCurrentMethod().Name, _wowThread.Name);
			}
		}

		private void SetupUserSetttingsFolderWatcher() {
			try {
				String		folderPath	= WoWSyncAddOnNaga.WoWSyncSpec.FolderName;
				_logger.Debug("{0}: Preparing to watch folder [{1}] for user setting changes", MethodBase.GetCurrentMethod().Name, folderPath);
				// The folder is created if it is missing so the watcher has something to attach
				// to. If creation fails, the failure is only logged.
				if (!Directory.Exists(folderPath)) {
					_logger.Debug("{0}: Folder [{1}] does not exist; attempting to create it", MethodBase.GetCurrentMethod().Name, folderPath);
					try {
						Directory.CreateDirectory(folderPath);
					}
					catch (Exception e) {
						_logger.Debug("{0}: Unable to create folder [{1}]. Error: {2}", MethodBase.GetCurrentMethod().Name, folderPath, e);
					}
				}
				if (Directory.Exists(folderPath)) {
					try {
						_logger.Debug("{0}: Found folder [{1}], calling [WatchFolder]", MethodBase.GetCurrentMethod().Name, folderPath);
						userSettingsWatcher						= WoWSyncAddOnNaga.WatchFolder(folderPath, "", 
															new FileSystemEventHandler(OnNagaSettingsFolderChanged), 
															new RenamedEventHandler(OnNagaSettingsFolderRenamed), true);
						// Events are raised only while a user is signed in.
						userSettingsWatcher.EnableRaisingEvents	= userIsLoggedIn;
						_logger.Debug("{0}: EnableRaisingEvents [{1}]", MethodBase.GetCurrentMethod().Name, userSettingsWatcher.EnableRaisingEvents);
					}
					catch(Exception e) {
						_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
					}
				} else {
					_logger.Debug("{0}: Folder [{1}] does not exist and could not be created", MethodBase.GetCurrentMethod().Name, folderPath);
				}
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
			}
		}

		private void DoCheckUserSettings() {
			try {
				// The flag is cleared before the check, even one that fails, so a failed check is
				// not retried until the next change request, and a request made while the check
				// runs starts another one.
				checkUserSettingsChange		= false;
				if (WoWUtilities.isWoWInstalled) {
					_logger.Debug("{0}: WoW is installed", MethodBase.GetCurrentMethod().Name);

					if (Directory.Exists(WoWUtilities.GetWoWAccountPath())) {
						_logger.Debug("{0}: Found a WoW account", MethodBase.GetCurrentMethod().Name);

						if (WoWSyncAddOnNaga.ShouldSaveNagaSettings) {
							_logger.Debug("{0}: User wants to save WoW AddOn settings", MethodBase.GetCurrentMethod().Name);

							// Needs at least one account, and the first entry must not be empty.
							if (0 < WoWSyncAddOnNaga.WoWAccountList.Length && "" != WoWSyncAddOnNaga.WoWAccountList[0]) {
								/// Setup for automatically saving 'Naga' configuration files.
								lock (nagaSyncLock) {
									if (nagaSync == null) {
										nagaSync = new WoWSyncAddOnNaga(_controller, _moduleInfo);
										if (nagaSync != null) {
											_logger.Debug("{0}: Begin watching for changes to settings", MethodBase.GetCurrentMethod().Name);
											nagaSync.startWatching();
										} else {
											_logger.Debug("{0}: Failed to create [WoWSyncAddOnNaga] object", MethodBase.GetCurrentMethod().Name);
										}
									}

									if (nagaSync != null) {
										_logger.Debug("{0}: Check for WoW AddOn Updates", MethodBase.GetCurrentMethod().Name);
										nagaSync.UpdateNagaAddOn();
										_logger.Debug("{0}: Check for updated settings", MethodBase.GetCurrentMethod().Name);
										nagaSync.checkForUpdatedSettings();
									}
								}
							}
							else {
								_logger.Debug("{0}: No Blizzard account selected", MethodBase.GetCurrentMethod().Name);
							}
						}
					}
				} else {
					/// The user has uninstalled WoW so turn off all watchers
					if (nagaSync != null) {
						nagaSync.stopWatching();
					}
				}
			}
			catch (Exception e) {
				_logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e);
			}
		}

		/// <summary>
		/// We caught a change in User Settings. We need to check our settings for sync
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnNagaSettingsFolderChanged(object source, FileSystemEventArgs e) {
				// Runs on the watcher's thread. It only flags and signals; the work itself happens
				// on the module thread.
				CheckForChangedUserSettings();
		}

		private void OnNagaSettingsFolderRenamed(object source, RenamedEventArgs e) {
		}

		/// <summary>
		/// We caught a change in the Wow AddOns folder. We need to re- install the RN AddOn so we can 
		/// sync setting changes to WowAddOns
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void OnWoWAddOnsFolderChanged(object source, FileSystemEventArgs e) {
			if (e.ChangeType == WatcherChangeTypes.Deleted) {
				_logger.Debug("{0}: {1} has been deleted; re-install the IxtelinNaga AddOn; fullpath: [{2}]", MethodBase.GetCurrentMethod().Name, e.Name, e.FullPath);
				CheckForChangedUserSettings();
			}
		}

		private void OnWoWAddOnsFolderRenamed(object source, RenamedEventArgs e) {
			if (e.ChangeType == WatcherChangeTypes.Renamed) {
				_logger.Debug("{0}: [{1}] was renamed to [{2}", MethodBase.GetCurrentMethod().Name, e.OldFullPath, e.FullPath);
			}
		}

		/// <summary>
		/// Safe to call from any thread: it sets the flag and wakes the module thread.
		/// </summary>
		public void CheckForChangedUserSettings() {
			checkUserSettingsChange		= true;
			readytoRun.Set();
		}

		/// <summary>
		/// checks whether all of the settings files are present
		/// </summary>
		/// <returns></returns>
		private bool CheckForAllSettingsFiles() {
			// All four of these files must exist in the settings folder before any check runs.
			string[]	specialFiles	= {
				Resources.kWoWInstallationLocation,
				Resources.kShouldSaveWoWNagaAddOnSettings,
				Resources.kAllowWoWNagaAddOnUpdates,
				Resources.kAccounts
			};
			bool		rc				= true;
			String		filePath;
			
			foreach (String filename in specialFiles) {
				filePath			= Path.Combine(WoWSyncAddOnNaga.WoWSyncSpec.FolderName, filename);
				if (!File.Exists(filePath)) {
					rc	= false;
					break;			// break out of the loop from here
				}
			}
			
			return rc;
		}
		#endregion

		#region EmilySystemEvents
		/// <summary>
		/// Called when the user starts to log into Emily.
		/// </summary>
		/// <param name="currentUser"></param>
		private void EmilyLoginHandler(IxtelinUser currentUser) {
			this.userIsLoggedIn		= true;
			// If the watcher could not be set up, sign-in requests no check.
			if (userSettingsWatcher != null) {
				userSettingsWatcher.EnableRaisingEvents	= this.userIsLoggedIn;
				CheckForChangedUserSettings();
			}
		}

		/// <summary>
		/// Called when the user has logged out of Emily, but before we have cleared the user 
		/// settings list and created a new one.
		/// </summary>
		/// <param name="currentUser"></param>
		private void EmilyLogoutBegin(IxtelinUser currentUser) {
		}

		/// <summary>
		/// Called when the user log out is complete and Emily has finished the in-memory swap of 
		/// user settings and creation of a new user settings list.
		/// </summary>
		private void EmilyLogoutComplete() {
			this.userIsLoggedIn	= false;
			if (userSettingsWatcher != null) {
				userSettingsWatcher.EnableRaisingEvents	= this.userIsLoggedIn;
			}

			// Stops and drops the instance so the next user starts from scratch; a check that is
			// running ends first.
			lock (nagaSyncLock) {
				if (nagaSync != null) {
					nagaSync.stopWatching();
					nagaSync	= null;
				}
			}
		}
		#endregion
	}
}
