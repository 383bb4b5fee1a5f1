/*
 * Mirrors a game add-on's per-account settings file between the game folder and the stored
 * path-to-data map, and installs the add-on from a downloaded zip when it is missing. Construction
 * builds one disabled watcher for each configured account's SavedVariables folder. It writes
 * stored entries into that folder and then pushes the current file back; startWatching turns the
 * watchers on. A Changed event reads the file, bumps its version and saves the map, while
 * readNagaAddOnSettings writes out entries whose stored version compares as newer. Both directions
 * hold settingsLock and pause the watchers around their file writes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using Ixtelin.Storage;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ionic.Zip;

using Path = System.IO.Path;

namespace Ixtelin.WoWAddOnSyncing
{
	internal class WoWSyncAddOnNaga
	{
		protected static readonly Ixtelin.Emily.Common.ILogger _logger = new Log4netLogger( MethodInfo.GetCurrentMethod().DeclaringType );

		public static StorageSpecification WoWSyncSpec
		{
			get
			{
				return wowSyncSpec;
			}
		}

		private IModuleController Controller
		{
			get;
			set;
		}

		private ModuleInfo SyncModule
		{
			get;
			set;
		}

		private List<FileSystemWatcher> userSettingsWatcherList;
		/// <summary>
		/// The state requested through startWatching and stopWatching; internal pauses restore this
		/// instead of forcing events on.
		/// </summary>
		private bool userSettingsWatcherEnabled;

		/// <summary>
		/// Taken by the read, write and refresh paths. C# lock is re-entrant on one thread, so
		/// checkForUpdatedSettings can hold it while SetupAccountWatching calls methods that take
		/// it again.
		/// </summary>
		private object settingsLock = new object();

		/// <summary>
		/// Setup failures are only logged, so an object may have fewer watchers than accounts, and
		/// those it has stay off until startWatching.
		/// </summary>
		public WoWSyncAddOnNaga( IModuleController controller, ModuleInfo moduleInfo )
		{
			Controller = controller;
			SyncModule = moduleInfo;
			userSettingsWatcherList = new List<FileSystemWatcher>();

			try
			{
				SetupAccountWatching();
			}
			catch( Exception e )
			{
				_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
			}
		}

		/// <summary>
		/// userDataInCloud is decided once before the loop, so each existing account folder first
		/// receives stored entries and then has its current file read back. The new watchers stay
		/// off until _startWatching runs, which readNagaAddOnSettings does in its finally block.
		/// </summary>
		private void SetupAccountWatching()
		{

			_logger.Debug( "{0}: Begin", MethodInfo.GetCurrentMethod().Name );
			NagaSettings nagaSettingsList = NagaSettings.LoadLatest();
			_logger.Debug( "{0}: nagaSettingsList [{1}]", MethodInfo.GetCurrentMethod().Name, nagaSettingsList );
			// Determine if there are any configurations in the cloud
			bool userDataInCloud = 0 < nagaSettingsList.SettingData.Count;
			_logger.Debug( "{0}: userDataInCloud [{1}]", MethodInfo.GetCurrentMethod().Name, userDataInCloud );

			// Old watchers are disposed before the list is cleared, so a rebuild leaves no earlier
			// watcher raising events.
			foreach( FileSystemWatcher watcher in userSettingsWatcherList )
			{
				_logger.Debug( "{0}: Disable folder watcher [{1}]", MethodInfo.GetCurrentMethod().Name, watcher );
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
			}
			userSettingsWatcherList.Clear();

			if( 0 < WoWAccountList.Count() )
			{
				foreach( string account in WoWAccountList )
				{
					_logger.Debug( "{0}: Checking account [{1}]", MethodInfo.GetCurrentMethod().Name, account );

					string accountPath = "";
					try
					{
						// If the lookup throws, accountPath stays empty, Directory.Exists returns
						// false for it and the account is skipped.
						accountPath = Path.Combine( WoWUtilities.GetWoWAccountPath(), account, "SavedVariables" );
					}
					catch( Exception e )
					{
						_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
					}
					_logger.Debug( "{0}: accountPath [{1}]", MethodInfo.GetCurrentMethod().Name, accountPath );

					if( Directory.Exists( accountPath ) )
					{
						_logger.Debug( "{0}: Exists: accountPath [{1}]", MethodInfo.GetCurrentMethod().Name, accountPath );
						try
						{
							FileSystemWatcher watcher = WatchFolder( accountPath, Properties.Resources.kWoWNagaAddOnSettingsFilename, OnAccountFolderChanged, OnAccountFolderRenamed );
							userSettingsWatcherList.Add( watcher );
							_logger.Debug( "{0}: Created user settings watcher [{1}]", MethodInfo.GetCurrentMethod().Name, watcher );

							if( userDataInCloud == true )
							{
								_logger.Debug( "{0}: Reading settings from cloud", MethodInfo.GetCurrentMethod().Name );

								readNagaAddOnSettings();
							}

							_logger.Debug( "{0}: Writing settings to cloud", MethodInfo.GetCurrentMethod().Name );
							// Runs even when nothing was read, so a new install records its local
							// file; the write method does nothing unless saving is allowed.
							writeNagaAddOnSettings( Path.Combine( accountPath, Properties.Resources.kWoWNagaAddOnSettingsFilename ) );
						}
						catch( Exception e )
						{
							_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
						}
					}
					else
					{
						_logger.Debug( "{0}: Does NOT exist: accountPath [{1}]", MethodInfo.GetCurrentMethod().Name, accountPath );
					}
				}
			}
		}

		public void startWatching()
		{
			userSettingsWatcherEnabled = true;
			_startWatching();
		}

		/// <summary>
		/// Resumes to the requested state rather than true, so a pause around a file write cannot
		/// turn on watchers the user stopped.
		/// </summary>
		private void _startWatching()
		{
			foreach( FileSystemWatcher watcher in userSettingsWatcherList )
			{
				watcher.EnableRaisingEvents = userSettingsWatcherEnabled;
			}
		}

		public void stopWatching()
		{
			userSettingsWatcherEnabled = false;
			_stopWatching();
		}

		/// <summary>
		/// Leaves userSettingsWatcherEnabled unchanged so _startWatching can restore the earlier
		/// state after an internal pause.
		/// </summary>
		private void _stopWatching()
		{
			foreach( FileSystemWatcher watcher in userSettingsWatcherList )
			{
				watcher.EnableRaisingEvents = false;
			}
		}

		// Define the event handlers for our folder watchers.
		private void OnAccountFolderChanged( object source, FileSystemEventArgs e )
		{

			// WatchFolder routes Created and Deleted here too, but only Changed events push the
			// file; the others are only logged.
			_logger.Debug( "File: " + e.FullPath + " " + e.ChangeType );
			if( e.ChangeType == WatcherChangeTypes.Changed )
			{
				writeNagaAddOnSettings( e.FullPath );
			}
		}

		private void OnAccountFolderRenamed( object source, RenamedEventArgs e )
		{
			// A rename of the watched file is only logged; no sync follows.
			Console.WriteLine( "File: {0} renamed to {1}", e.OldFullPath, e.FullPath );
			_logger.Debug( "File: {0} renamed to {1}", e.OldFullPath, e.FullPath );
		}

		private void OnAddOnsFolderChanged( object source, FileSystemEventArgs e )
		{
			_logger.Debug( "File: " + e.FullPath + " " + e.ChangeType );
		}

		private void OnAddOnsFolderRenamed( object source, RenamedEventArgs e )
		{
			Console.WriteLine( "File: {0} renamed to {1}", e.OldFullPath, e.FullPath );
			_logger.Debug( "File: {0} renamed to {1}", e.OldFullPath, e.FullPath );
		}

		/// <summary>
		/// Rebuilding the watchers already reads cloud settings when any exist, so this can read
		/// them twice. The settings lock is held, so a watcher event cannot pause or resume the
		/// watchers while the list is rebuilt.
		/// </summary>
		public void checkForUpdatedSettings()
		{
			lock( settingsLock )
			{
				SetupAccountWatching();
				readNagaAddOnSettings();
			}
		}

		/// <summary>
		/// Writes each stored entry into the game folder when no local version is found or the
		/// local version compares below the stored one. Watchers stay paused for the whole loop,
		/// and the finally block resumes them even after an exception, so these writes do not
		/// return through OnAccountFolderChanged.
		/// </summary>
		private void readNagaAddOnSettings()
		{
			lock( settingsLock )
			{
				try
				{
					_logger.Debug( "{0}: Read settings from Ixtelin cloud", MethodInfo.GetCurrentMethod().Name );
					NagaSettings nagaSettingsData = NagaSettings.LoadLatest();
					_stopWatching();
					foreach( WoWSyncFileStorage syncSettings in nagaSettingsData.SettingData.Values )
					{
						_logger.Debug( "{0}: Check settings version number for: {1}", MethodInfo.GetCurrentMethod().Name, syncSettings.relativePath );
						WoWSyncVersion version = syncSettings.GetCurrentVersion();

						// A negative Compare result is what the log below calls a newer cloud
						// version; zero or positive leaves the file alone.
						if( version == null || 0 > version.Compare( syncSettings.version ) )
						{
							if( version == null )
							{
								_logger.Debug( "{0}: No local version; assume cloud has newest version and write it out", MethodInfo.GetCurrentMethod().Name );
							}
							else
							{
								_logger.Debug( "{0}: Cloud has newer version (Cloud: {1}, Local: {2}", MethodInfo.GetCurrentMethod().Name, syncSettings.version.ToString(), version.ToString() );
							}

							// write the new version
							try
							{
								_logger.Debug( "{0}: Writing settings to WoW filesystem ({1})", MethodInfo.GetCurrentMethod().Name, syncSettings.relativePath );
								// Stored keys start with a separator because
								// writeNagaAddOnSettings cuts them from full paths. Trimming turns
								// "\A\f.lua" into "A\f.lua", which passes the check, while
								// "..\..\x" resolves above the install folder and is skipped.
								string relativeSettingsPath = ( syncSettings.relativePath ?? "" ).TrimStart( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
								if( !isInsideFolder( WoWUtilities.GetWoWInstallPath(), relativeSettingsPath ) )
								{
									_logger.Debug( "{0}: Settings path is outside the WoW folder; skipped ({1})", MethodInfo.GetCurrentMethod().Name, syncSettings.relativePath );
								}
								else if( syncSettings.writeData() )
								{
									_logger.Debug( "{0}: Successfully wrote settings to WoW filesystem.", MethodInfo.GetCurrentMethod().Name );
								}
								else
								{
									_logger.Debug( "{0}: Failed to write settings to WoW filesystem.", MethodInfo.GetCurrentMethod().Name );
								}
							}
							catch( Exception e )
							{
								_logger.Debug( "{0}: Failed to write settings to WoW filesystem. {1}", MethodInfo.GetCurrentMethod().Name, e );
							}
						}
					}
				}
				catch( Exception e )
				{
					_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
				}
				finally
				{
					_startWatching();
				}
			}
		}

		/// <summary>
		/// Receives a full path from a watcher event or from setup, and does nothing unless
		/// ShouldSaveNagaSettings is on.
		/// </summary>
		private void writeNagaAddOnSettings( string path )
		{
			lock( settingsLock )
			{
				try
				{
					if( ShouldSaveNagaSettings )
					{
						NagaSettings nagaSettingsData = NagaSettings.LoadLatest();

						// The part after the install path becomes the key: with install path
						// C:\WoW, the path C:\WoW\A\f.lua gives "\A\f.lua". A path that does not
						// contain the install path comes back whole and is used as the key
						// unchanged.
						string[] pathSegments = path.Split( new[] { WoWUtilities.GetWoWInstallPath() }, System.StringSplitOptions.RemoveEmptyEntries );
						string relativePath = pathSegments[0];

						try
						{
							WoWSyncFileStorage syncSettingsData;
							if( !nagaSettingsData.SettingData.ContainsKey( relativePath ) )
							{
								syncSettingsData = new WoWSyncFileStorage();
								syncSettingsData.version = new WoWSyncVersion( 0, 0, 0, 1 );
								syncSettingsData.type = WoWSyncFileStorageType.WoWFileStorageType_Zip;       // By default, assume these are zip files.
								syncSettingsData.relativePath = relativePath;
							}
							else
							{
								syncSettingsData = nagaSettingsData[relativePath];
							}
							// This overwrites the Zip type set above, so every entry saved here is
							// stored as Plain.
							syncSettingsData.type = WoWSyncFileStorageType.WoWFileStorageType_Plain;         // These are plain files (from the account folder).

							if( syncSettingsData.readData() )
							{
								syncSettingsData.version.bump();
								// The indexer saves the whole map. The data is then written back
								// with the watchers paused, so that write does not raise another
								// Changed event into this method.
								nagaSettingsData[relativePath] = syncSettingsData;

								_stopWatching();
								syncSettingsData.writeData();
								_startWatching();
							}
						}
						catch( Exception e )
						{
							_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
						}
					}
				}
				catch( Exception e )
				{
					_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
				}
			}
		}

		/// <summary>
		/// Returns a version only when exactly one TOC line has both "##" and "Version:" as
		/// space-separated words. For "## Version: 1.2.3", the text after the first colon, " 1.2.3"
		/// with its leading space, goes to WoWSyncVersion. "## Version:1.2.3" matches nothing and
		/// gives null, and a missing TOC file throws from ReadAllLines.
		/// </summary>
		private WoWSyncVersion nagaAddOnVersion()
		{
			WoWSyncVersion version = null;

			string path = Path.Combine( WoWUtilities.GetWoWNagaAddOnInstallPath(), Properties.Resources.kWoWNagaAddOnTOCFilename );
			string[] properties = File.ReadAllLines( path );
			string[] wordsToMatch = { "##", "Version:" };

			IEnumerable<string> versionSetting =
				from setting in properties
				select new { setting, words = setting.Split( new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries ) }
				into line
				where line.words.Distinct().Intersect( wordsToMatch ).Count() == wordsToMatch.Count()
				select line.setting;

			if( 1 == versionSetting.Count() )
			{
				foreach( string v in versionSetting )
				{
					string[] versionComponents = v.Split( new char[] { ':' } );
					version = new WoWSyncVersion( versionComponents[1] );
				}
			}

			return version;
		}

		/// <summary>
		/// Looks up the update list by name only; any exception is logged and yields null.
		/// </summary>
		private IxtelinUpdate nagaUpdateAddOnInfo()
		{
			IxtelinUpdate updateInfo = null;

			try
			{
				IxtelinUpdate queryInfo = new IxtelinUpdate();
				queryInfo.Name = "Naga WoW AddOn";
				updateInfo = UpdaterWorkList.Current.FindItem( queryInfo ).UpdateItem;

				if( updateInfo == null )
				{
					_logger.Debug( "{0}: No WoW update found", MethodInfo.GetCurrentMethod().Name );
				}
			}
			catch( Exception e )
			{
				_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
			}

			return updateInfo;
		}

		/// <summary>
		/// Extracts the zip named by updateInfo from the folder UpdateSpec names into the add-on
		/// install folder, overwriting existing files. Every entry is checked before anything is
		/// extracted, so one entry like "..\x.lua" aborts the install with nothing written. The
		/// method returns true only after ExtractAll finishes.
		/// </summary>
		private bool performUpdate( IxtelinUpdate updateInfo )
		{
			object threadLock = new object();
			bool status = false;

			if( updateInfo != null )
			{
				_logger.Debug( "{0}: Using updateInfo:\r  Display name: {1}\r  Download URL: {2}\r  Filename: {3}", MethodInfo.GetCurrentMethod().Name, updateInfo.DisplayName, updateInfo.DownloadURL, updateInfo.FileName );

				string moduleFolder = Path.GetDirectoryName( SyncModule.DLLLoadPath );
				string installFileName = updateInfo.FileName;
				string destinationFolder = WoWUtilities.GetWoWAddOnInstallPath();
				string fileToInstall = Path.Combine( UpdateSpec.FolderName, installFileName );

				_logger.Debug( "{0}: Install AddOn. srcPath: [{1}], dstPath: [{2}]", MethodInfo.GetCurrentMethod().Name, fileToInstall, destinationFolder );

				lock( threadLock )
				{
					try
					{
						_logger.Debug( "{0}: Reading [{1}]", MethodInfo.GetCurrentMethod().Name, fileToInstall );
						using( Ionic.Zip.ZipFile zipFile = Ionic.Zip.ZipFile.Read( fileToInstall ) )
						{
							foreach( ZipEntry entry in zipFile )
							{
								if( !isInsideFolder( destinationFolder, entry.FileName ) )
								{
									throw new InvalidOperationException( "Archive entry is outside the destination folder: " + entry.FileName );
								}
							}

							_logger.Debug( "{0}: Extracting to [{1}]", MethodInfo.GetCurrentMethod().Name, destinationFolder );
							zipFile.ExtractAll( destinationFolder, ExtractExistingFileAction.OverwriteSilently );
						}
						_logger.Debug( "{0}: Extraction completed successfully", MethodInfo.GetCurrentMethod().Name );
						status = true;
					}
					catch( Exception e )
					{
						_logger.Debug( "{0}: Failed to install AddOn: {1}", MethodInfo.GetCurrentMethod().Name, e );
					}
				}
			}
			else
			{
				_logger.Debug( "{0}: No valid udpate information (updateInfo == null).", MethodInfo.GetCurrentMethod().Name );
			}

			return status;
		}

		/// <summary>
		/// Rejects empty and rooted paths, then compares full paths case-insensitively. The root
		/// ends in exactly one separator, so with folder C:\WoW the path "A\f.lua" gives
		/// C:\WoW\A\f.lua and passes, while "..\x" gives C:\x and fails. A sibling such as
		/// C:\WoWOld cannot match by prefix, and an empty folder means the current directory.
		/// </summary>
		private static bool isInsideFolder( string folder, string relativePath )
		{
			if( String.IsNullOrEmpty( relativePath ) || Path.IsPathRooted( relativePath ) )
			{
				return false;
			}
			string root = Path.GetFullPath( String.IsNullOrEmpty( folder ) ? Directory.GetCurrentDirectory() : folder ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath( Path.Combine( root, relativePath ) );
			return fullPath.StartsWith( root, StringComparison.OrdinalIgnoreCase );
		}

		/* This is the main update call. */
		public void UpdateNagaAddOn()
		{
			try
			{
				// Installs only when the add-on is missing; an installed copy is left as it is,
				// whatever its version.
				if( WoWUtilities.isWoWNagaAddOnInstalled )
				{
					_logger.Debug( "{0}: Naga AddOn is installed.", MethodInfo.GetCurrentMethod().Name );
				}
				else
				{
					_logger.Debug( "{0}: Naga AddOn is NOT installed; attempt to install it", MethodInfo.GetCurrentMethod().Name );
					IxtelinUpdate updateInfo = nagaUpdateAddOnInfo();
					performUpdate( updateInfo );
				}
			}
			catch( Exception e )
			{
				_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
			}
		}

		// Is syncing allowed?
		public static bool ShouldSaveNagaSettings
		{
			// Stored as an integer; only 1 reads as true, so any other number means syncing is
			// off.
			get
			{
				int status = 0;
				try
				{
					Singleton<MainStorage>.Instance.ReadSetting( wowSyncSpec, Properties.Resources.kShouldSaveWoWNagaAddOnSettings, out status );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to get [shouldSaveNagaSettings] from storage: {0}", e );
				}
				return ( status == 1 ) ? true : false;
			}
			set
			{
				int status = ( value == true ) ? 1 : 0;
				try
				{
					Singleton<MainStorage>.Instance.WriteSetting( wowSyncSpec, Properties.Resources.kShouldSaveWoWNagaAddOnSettings, status );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to set [shouldSaveNagaSettings] to storage: {0}", e );
				}
			}
		}

		// WoW Location
		public static string WoWInstallationLocation
		{
			// Uses its own spec, though its folder and preferences match wowSyncSpec; failures are
			// only logged.
			get
			{
				string location = "";
				try
				{
					Singleton<MainStorage>.Instance.ReadSetting( wowInstallationSpec, Properties.Resources.kWoWInstallationLocation, out location );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to get [WoWInstallationLocation] from storage: {0}", e );
				}
				return location;
			}
			set
			{
				try
				{
					Singleton<MainStorage>.Instance.WriteSetting( wowInstallationSpec, Properties.Resources.kWoWInstallationLocation, value );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to set [WoWInstallationLocation] to storage: {0}", e );
				}
			}
		}

		// Account List
		public static string[] WoWAccountList
		{
			// One account string is stored: a non-null value comes back as a one-element array and
			// null as an empty array.
			get
			{
				string[] accounts = new string[] {};
				string accountsList = "";
				try
				{
					Singleton<MainStorage>.Instance.ReadSetting( wowSyncSpec, Properties.Resources.kAccounts, out accountsList );
					if( accountsList != null )
					{
						accounts = new string[] { accountsList };
					}
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to get [{0}] from storage: {1}", Properties.Resources.kAccounts, e );
				}
				return accounts;
			}
			set
			{
				// Only the first element is written; an empty or null array throws here, outside
				// the try, to the caller.
				string account = value[0];
				try
				{
					Singleton<MainStorage>.Instance.WriteSetting( wowSyncSpec, Properties.Resources.kAccounts, account );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to set [{0}] to storage: {1}", Properties.Resources.kAccounts, e );
				}
			}
		}

		// Can we update AddOns
		public static bool AllowNagaAddOnUpdating
		{
			get
			{
				int status = 0;
				try
				{
					Singleton<MainStorage>.Instance.ReadSetting( wowSyncSpec, Properties.Resources.kAllowWoWNagaAddOnUpdates, out status );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to get [allowNagaAddOnUpdating] from storage: {0}", e );
				}
				return ( status == 1 ) ? true : false;
			}
			set
			{
				int status = ( value == true ) ? 1 : 0;
				try
				{
					Singleton<MainStorage>.Instance.WriteSetting( wowSyncSpec, Properties.Resources.kAllowWoWNagaAddOnUpdates, status );
				}
				catch( Exception e )
				{
					_logger.Debug( "Failed to set [allowNagaAddOnUpdating] to storage: {0}", e );
				}
			}
		}

		// This a much more fine-tuned version for FileSystemWatcher.
		public static FileSystemWatcher WatchFolder( string folder, string filter, FileSystemEventHandler changedHandler, RenamedEventHandler renamedHandler, bool includeSubdirs = true )
		{
			// Created, Changed and Deleted all go to the one changed handler, and the watcher is
			// returned with events off so the caller decides when to start it. If setup throws,
			// the exception is logged and the partly configured watcher, or null if construction
			// failed, is returned.
			FileSystemWatcher watcher = null;
			try
			{
				watcher = new FileSystemWatcher();
				watcher.Path = folder;
				_logger.Debug( "{0}: Folder [{1}]", MethodInfo.GetCurrentMethod().Name, folder );

				watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
				_logger.Debug( "{0}: NotifyFilter [{1}]", MethodInfo.GetCurrentMethod().Name, watcher.NotifyFilter );

				// A null or empty filter keeps the watcher's default filter, so every file is
				// reported.
				if( ( filter != null ) && ( "" != filter ) )
				{
					watcher.Filter = filter;
					_logger.Debug( "{0}: File filter [{1}]", MethodInfo.GetCurrentMethod().Name, watcher.Filter );
				}
				else
				{
					_logger.Debug( "{0}: File filter [<None requested>]", MethodInfo.GetCurrentMethod().Name );
				}

				watcher.IncludeSubdirectories = includeSubdirs;
				_logger.Debug( "{0}: Watch subdirectories [{1}]", MethodInfo.GetCurrentMethod().Name, watcher.IncludeSubdirectories );

				watcher.Changed += new FileSystemEventHandler( changedHandler );
				watcher.Created += new FileSystemEventHandler( changedHandler );
				watcher.Deleted += new FileSystemEventHandler( changedHandler );
				watcher.Renamed += new RenamedEventHandler( renamedHandler );

				watcher.EnableRaisingEvents = false;

				_logger.Debug( "{0}: Completed", MethodInfo.GetCurrentMethod().Name );
			}
			catch( Exception e )
			{
				_logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e );
			}

			return watcher;
		}

		/// <summary>
		/// Per-user and local only; holds the sync option, the update option and the account
		/// string.
		/// </summary>
		private static StorageSpecification wowSyncSpec = new StorageSpecification()
		{
			UserPreference = Storage_UserPreference.PerUser,
			Project = Storage_Project.Emily,
			ProjectFolder = Properties.Resources.kWowSyncNagaStorageLocation,
			LoadPreference = Storage_LoadPreference.LocalOnly,
			SavePreference = Storage_SavePreference.LocalOnly,
		};

		/// <summary>
		/// All-users location whose folder is where performUpdate reads the downloaded zip.
		/// </summary>
		private static StorageSpecification UpdateSpec = new StorageSpecification()
		{
			UserPreference = Storage_UserPreference.AllUsers,
			Project = Storage_Project.Emily,
			ProjectFolder = @"ProductUpdates",
			LoadPreference = Storage_LoadPreference.LocalOnly,
			SavePreference = Storage_SavePreference.LocalOnly ,
		};

		private static StorageSpecification wowInstallationSpec = new StorageSpecification()
		{
			UserPreference = Storage_UserPreference.PerUser,
			Project = Storage_Project.Emily,
			ProjectFolder = Properties.Resources.kWowSyncNagaStorageLocation,
			LoadPreference = Storage_LoadPreference.LocalOnly,
			SavePreference = Storage_SavePreference.LocalOnly ,
		};

	}
}
