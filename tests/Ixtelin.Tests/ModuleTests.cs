// 001's namespace Ixtelin.SystemInfo would hide 006's SystemInfo class from the other tests.
extern alias SystemInfoModule;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.WoWAddOnSyncing;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;
using Snapshot = SystemInfoModule::Ixtelin.SystemInfo.SystemInfo;

namespace Ixtelin.Tests
{
    /// <summary>
    /// The modules (001, 004) loaded and run the way the host does it: the DLL that Module.xml
    /// names, Init, a login against the cloud stand-in, Shutdown; and 009's plug-in list. The
    /// modules' own logging is captured to follow what they do.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        private const string User = "user@ixtelin.test", Password = "secret", AddOn = "Naga WoW AddOn", AddOnZip = "IxtelinNagaAddOn.zip";
        private static readonly StorageSpecification WoWSettings = new StorageSpecification { UserPreference = Storage_UserPreference.PerUser, Project = Storage_Project.Emily, ProjectFolder = @"WoWSync\Naga" };
        private static readonly StorageSpecification Updates = new StorageSpecification { UserPreference = Storage_UserPreference.AllUsers, Project = Storage_Project.Emily, ProjectFolder = "ProductUpdates" };
        private readonly MemoryAppender log = new MemoryAppender();
        private readonly Level level;
        private CloudFixture cloud;
        private ModuleBase module;
        private UpdaterWorkList workList;
        private bool workListReplaced;

        private sealed class Host : IModuleController
        {
        }

        private static MainStorage Storage
        {
            get { return Singleton<MainStorage>.Instance; }
        }

        public ModuleTests()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            level = hierarchy.Root.Level;
            hierarchy.Root.Level = Level.All;
            hierarchy.Root.AddAppender(log);
            hierarchy.Configured = true;
        }

        public void Dispose()
        {
            // Logged out first, as the host does, so the WoW module stops its account watchers.
            if (cloud != null)
                cloud.Dispose();
            if (module != null)
                module.Shutdown();
            if (workListReplaced)
            {
                File.Delete(Path.Combine(Updates.FolderName, AddOnZip));
                if (workList != null)
                    UpdaterWorkList.Current = workList;
                else
                    File.Delete(Path.Combine(new StorageSpecification { UserPreference = Storage_UserPreference.AllUsers, Project = Storage.Project, ProjectFolder = "Updater" }.FolderName, "CurrentWorkList.xml"));
                Directory.Delete(WoWSettings.FolderName, true);
            }
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.RemoveAppender(log);
            hierarchy.Root.Level = level;
        }

        // The host's part: load the DLL named in the module's Module.xml (beside it in the
        // module's output folder) and call Init.
        private void Start(string project)
        {
            string folder = TestUtil.BinDir.Replace(Path.Combine("tests", "Ixtelin.Tests"), project);
            ModuleInfo info = ModuleInfo.Load(Path.Combine(folder, "Module.xml"));
            module = (ModuleBase)Assembly.LoadFrom(info.DLLLoadPath).CreateInstance(info.ClassName);
            module.Init(new Host(), info);
        }

        private void LogIn(AccountMode mode = AccountMode.Online)
        {
            cloud = cloud ?? new CloudFixture();
            Assert.Equal(LoginStatus.Success, new RzLogin(Convert.ToBase64String(Encoding.UTF8.GetBytes(User)), true, mode).Login(Password).Status);
        }

        private int Logged(string text)
        {
            return log.GetEvents().Count(e => e.RenderedMessage.Contains(text));
        }

        // Once the module has logged nothing for a second, it is idle (the way a user meets it).
        private bool Settled(Func<bool> condition)
        {
            return WaitFor(() => condition() && DateTime.Now - log.GetEvents().Last().TimeStamp > TimeSpan.FromSeconds(1));
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(100);
            return condition();
        }

        // K1: plug-in folders under Devices with DeviceInfo.xml and their DLL are listed; a folder
        // without the DLL is skipped.
        [Fact]
        public void LoadListsThePluginsFoundInTheDevicesFolder()
        {
            string devices = Storage.StorageFolder(new StorageSpecification { UserPreference = Storage_UserPreference.AllUsers, Project = Storage_Project.Emily, ProjectFolder = "Devices" });
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string[] names = { "Alpha", "Beta", "NoDll" };
            try
            {
                foreach (string name in names)
                {
                    Directory.CreateDirectory(Path.Combine(devices, tag + name));
                    File.WriteAllText(Path.Combine(devices, tag + name, "DeviceInfo.xml"), string.Format(
                        "<PluginInfo><ConfiguratorName>{0}</ConfiguratorName><AssemblyName>{0}UI.dll</AssemblyName><CultureName>en-US</CultureName>" +
                        "<Description>{0} mouse</Description><LatestVersion>1.0.0.0</LatestVersion>" +
                        "<Devices><PluginDevice><Name>{0}</Name><VID>5426</VID><PID>20</PID></PluginDevice></Devices></PluginInfo>", name));
                    if (name != "NoDll")
                        File.WriteAllBytes(Path.Combine(devices, tag + name, name + "UI.dll"), new byte[] { 0x4d, 0x5a });
                }

                PluginInfo[] plugins = UIConfigStorage.Load().Plugins.Where(p => p.DLLLoadPath.Contains(tag)).OrderBy(p => p.ConfiguratorName).ToArray();
                Assert.Equal(new[] { "Alpha", "Beta" }, plugins.Select(p => p.ConfiguratorName));
                Assert.Equal(Path.Combine(devices, tag + "Alpha", "AlphaUI.dll"), plugins[0].DLLLoadPath);
                Assert.Equal(20u, plugins[1].Devices.Single().PID);
            }
            finally
            {
                foreach (string name in names)
                    Directory.Delete(Path.Combine(devices, tag + name), true);
            }
        }

        // I1: after login the snapshot of this machine is saved; a second pass with nothing
        // changed leaves the file alone. Each pass starts 10 seconds after Init or a login.
        [Fact]
        public void SystemInfoSavesTheSnapshotAfterLoginAndKeepsItWhenUnchanged()
        {
            string folder = new StorageSpecification { UserPreference = Storage_UserPreference.PerUser, Project = Storage.Project, ProjectFolder = @"SysDevInfo\SystemInfo" }.FolderName;
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Start("Ixtelin.SystemInfo");
            LogIn();
            Assert.True(WaitFor(() => Logged("SystemInfo::exiting") == 1));
            Assert.Equal(1, Logged("not found, create new"));
            string snapshot = Directory.GetFiles(folder).Single();
            Assert.Equal(Snapshot.Query().SystemId + ".xml", Path.GetFileName(snapshot));
            DateTime written = File.GetLastWriteTimeUtc(snapshot);

            Storage.Logout();
            LogIn();
            Assert.True(WaitFor(() => Logged("SystemInfo::exiting") == 2));
            Assert.Equal(1, Logged("found - no changes"));
            Assert.Equal(written, File.GetLastWriteTimeUtc(snapshot));
        }

        [Fact]
        public void SystemInfoSavesNothingForAnOfflineLogin()
        {
            LogIn();
            Storage.Logout();
            LogIn(AccountMode.Offline);
            Assert.True(Storage.CurrentUser.OfflineMode);
            Start("Ixtelin.SystemInfo");
            Assert.True(WaitFor(() => Logged("SystemInfo::exiting") == 1));
            Assert.Equal(1, Logged("SystemInfo::Process-Offline mode"));
            Assert.Equal(0, Logged("SystemInfo::" + Snapshot.Query().SystemId + " - "));
        }

        // The stored snapshot is replaced only when a compared value differs or a section is
        // missing: free memory is not compared, the OS version is.
        [Fact]
        public void SnapshotChangesAreTheComparedValuesOnly()
        {
            Snapshot stored = Snapshot.Query(), current = Snapshot.Query();
            Assert.False(current.IsChanged(stored));
            current.MemoryInfo.AvailablePhysicalMemory = "1.5";
            Assert.False(current.IsChanged(stored));
            current.OSInfo.OSVersion = "10.0.19045";
            Assert.True(current.IsChanged(stored));
            Assert.True(current.IsChanged(null));
            // A stored snapshot that lacks a section, from an older or partial file, has changed.
            stored.MemoryInfo = null;
            Assert.True(Snapshot.Query().IsChanged(stored));
        }

        // The settings UI's part (where WoW is, the account, the save and update flags, written
        // through MainStorage.WriteSetting) and the update client's part (the add-on zip in the
        // update folder, named by the work list).
        private void PrepareWoW(string wow, string zipEntry)
        {
            if (Directory.Exists(WoWSettings.FolderName))
                Directory.Delete(WoWSettings.FolderName, true);
            workList = UpdaterWorkList.Current;
            workListReplaced = true;
            UpdaterWorkList list = new UpdaterWorkList();
            list.Add(AddOn, "1.2.0.0");
            list.FindItem(AddOn).UpdateItem.FileName = AddOnZip;
            UpdaterWorkList.Current = list;
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry(zipEntry, "## Version: 1.2.0.0");
                zip.Save(Path.Combine(Storage.StorageFolder(Updates), AddOnZip));
            }
            Storage.WriteSetting(WoWSettings, "kWoWInstallationLocation", wow);
            Storage.WriteSetting(WoWSettings, "kAccounts", "PLAYER1");
            Storage.WriteSetting(WoWSettings, "kShouldSaveWoWNagaAddOnSettings", 1);
            Storage.WriteSetting(WoWSettings, "kAllowWoWNagaAddOnUpdates", 1);
        }

        private static string Stored(string key)
        {
            NagaSettings stored = IxtelinStorable.LoadObject(typeof(NagaSettings), WoWSettings, "NagaSettings.xml") as NagaSettings;
            WoWSyncFileStorage entry;
            return stored != null && stored.SettingData.TryGetValue(key, out entry) ? Encoding.UTF8.GetString(entry.data) : null;
        }

        // W1: with a (fake) WoW folder, the add-on settings go to NagaSettings, each change too, a
        // newer stored copy comes back into the file, and the add-on zip is installed.
        [Fact]
        public void WoWSyncKeepsTheAddOnSettingsInStepAndInstallsTheAddOn()
        {
            string wow = TestUtil.NewFolder("wow");
            string saved = Path.Combine(wow, "WTF", "Account", "PLAYER1", "SavedVariables");
            string lua = Path.Combine(saved, "nagaaddon.lua"), key = lua.Substring(wow.Length);
            Directory.CreateDirectory(saved);
            Directory.CreateDirectory(Path.Combine(wow, "Interface", "AddOns"));
            File.WriteAllText(lua, "NagaSettings = { keys = 12 }");

            PrepareWoW(wow, "IxtelinNaga/Naga.toc");
            LogIn();
            Start("Ixtelin.WoWAddOnSyncing");
            Assert.True(Settled(() => Stored(key) == "NagaSettings = { keys = 12 }"));
            Assert.True(File.Exists(Path.Combine(wow, "Interface", "AddOns", "IxtelinNaga", "Naga.toc")));

            File.WriteAllText(lua, "NagaSettings = { keys = 7 }");
            Assert.True(Settled(() => Stored(key) == "NagaSettings = { keys = 7 }"));

            // A newer copy arrives whole, put in place over the stored one the way a sync would.
            StorageSpecification beside = new StorageSpecification { UserPreference = Storage_UserPreference.PerUser, Project = Storage_Project.Emily, ProjectFolder = "WoWSync" };
            NagaSettings settings = (NagaSettings)IxtelinStorable.LoadObject(typeof(NagaSettings), WoWSettings, "NagaSettings.xml");
            settings.SettingData[key].version = new WoWSyncVersion(9, 0, 0, 0);
            settings.SettingData[key].data = Encoding.UTF8.GetBytes("NagaSettings = { keys = 3 }");
            settings.SaveStorage(beside, "NagaSettings.xml");
            File.Replace(Path.Combine(beside.FolderName, "NagaSettings.xml"), Path.Combine(WoWSettings.FolderName, "NagaSettings.xml"), null);
            Assert.True(Settled(() => File.ReadAllText(lua) == "NagaSettings = { keys = 3 }"));
            Assert.StartsWith("9.0.0.", File.ReadAllText(lua + ".ver"));
        }

        // W1 with WoW's folder missing: the module logs and waits; nothing is stored or made.
        [Fact]
        public void WoWSyncOnlyWaitsWhenTheWoWFolderIsMissing()
        {
            string wow = Path.Combine(TestUtil.NewFolder("nowow"), "World of Warcraft");
            PrepareWoW(wow, "IxtelinNaga/Naga.toc");
            LogIn();
            Start("Ixtelin.WoWAddOnSyncing");
            Assert.True(WaitFor(() => Logged("DoCheckUserSettings: WoW is installed") == 1));
            module.Shutdown();
            module = null;
            Assert.Equal(0, Logged("Found a WoW account"));
            Assert.False(Directory.Exists(wow));
            Assert.False(File.Exists(Path.Combine(WoWSettings.FolderName, "NagaSettings.xml")));
        }

        // An add-on zip with an entry outside Interface/AddOns is not installed at all.
        [Fact]
        public void WoWSyncRefusesAnAddOnZipThatReachesOutsideAddOns()
        {
            string wow = TestUtil.NewFolder("wow");
            Directory.CreateDirectory(Path.Combine(wow, "WTF", "Account", "PLAYER1", "SavedVariables"));
            Directory.CreateDirectory(Path.Combine(wow, "Interface", "AddOns"));
            PrepareWoW(wow, "../../Naga.toc");
            LogIn();
            Start("Ixtelin.WoWAddOnSyncing");
            Assert.True(WaitFor(() => Logged("Archive entry is outside the destination folder") == 1));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(wow, "Interface", "AddOns")));
            Assert.False(File.Exists(Path.Combine(wow, "Naga.toc")));
        }

        // W1's store and WoW's state on plain input: a key not stored yet reads null, a compressed
        // entry is unpacked into a file that does not exist yet, a missing one reads false, and
        // WoW without an install location is not running.
        [Fact]
        public void WoWSyncEntriesAndStateWithoutTheFilesOrTheFolder()
        {
            Assert.Null(new NagaSettings()["new.lua"]);
            string wow = TestUtil.NewFolder("wowzip");
            Storage.WriteSetting(WoWSettings, "kWoWInstallationLocation", wow);
            MemoryStream packed = new MemoryStream();
            using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress, true))
                gzip.Write(Encoding.UTF8.GetBytes("keys = 3"), 0, 8);
            WoWSyncFileStorage entry = new WoWSyncFileStorage { type = WoWSyncFileStorageType.WoWFileStorageType_Zip, relativePath = Path.DirectorySeparatorChar + "new.lua", data = packed.ToArray(), version = new WoWSyncVersion(1, 0, 0, 0) };
            Assert.True(entry.writeData());
            Assert.Equal("keys = 3", File.ReadAllText(Path.Combine(wow, "new.lua")));
            entry.relativePath = Path.DirectorySeparatorChar + "missing.lua";
            Assert.False(entry.readData());

            Storage.WriteSetting(WoWSettings, "kWoWInstallationLocation", "");
            Task<bool> running = Task.Run(() => WoWUtilities.isWoWRunning);
            Assert.True(running.Wait(30000));
            Assert.False(running.Result);
            Directory.Delete(WoWSettings.FolderName, true);
        }

        [Fact]
        public void WoWSyncVersionsBumpAndCompareFieldByField()
        {
            WoWSyncVersion version = new WoWSyncVersion("1.2.9999.9999");
            version.bump();
            Assert.Equal("1.3.0.0", version.ToString());
            Assert.Equal("2.5.0.0", new WoWSyncVersion("2.5").ToString());
            Assert.True(version.Compare(new WoWSyncVersion(1, 2, 9999, 10000)) > 0);
            Assert.True(version.Compare(new WoWSyncVersion(1, 3, 0, 1)) < 0);
        }

        [Fact]
        public void ModuleXmlMustNameTheAssemblyAndTheClass()
        {
            string folder = TestUtil.NewFolder("module");
            File.WriteAllText(Path.Combine(folder, "Module.xml"), "<Module><Name>X</Name><AssemblyName>X.dll</AssemblyName></Module>");
            Assert.Throws<InvalidDataException>(() => ModuleInfo.Load(Path.Combine(folder, "Module.xml")));
        }
    }
}
