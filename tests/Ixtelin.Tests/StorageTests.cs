using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace Ixtelin.Tests
{
    public class StorageTests
    {
        private static MainStorage Storage
        {
            get { return Singleton<MainStorage>.Instance; }
        }

        private static StorageSpecification NewSpec(Storage_UserPreference user = Storage_UserPreference.PerUser)
        {
            return new StorageSpecification { UserPreference = user, Project = Storage_Project.VirtualStoreFolder, ProjectFolder = @"Tests\" + Guid.NewGuid().ToString("N") };
        }

        // S1: objects and settings live in the folder the specification names.
        [Fact]
        public void StorableObjectsAndSettingsRoundTrip()
        {
            StorageSpecification spec = NewSpec(Storage_UserPreference.AllUsers);
            string folder = Storage.StorageFolder(spec);
            Assert.True(Directory.Exists(folder));
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), folder);
            Assert.EndsWith(Path.Combine("VirtualStoreFolder", "Tests"), Path.GetDirectoryName(folder));

            UpdaterWorkList saved = new UpdaterWorkList { CallerToReload = "caller.exe" };
            saved.Add("RzModule", "1.2.3.4");
            Assert.True(saved.SaveStorage(spec, "list.xml"));
            UpdaterWorkList loaded = IxtelinStorable.LoadObject(typeof(UpdaterWorkList), spec, "list.xml") as UpdaterWorkList;
            Assert.Equal(Storage_LoadResult.Success, spec.LoadResultLocal);
            Assert.Equal("caller.exe", loaded.CallerToReload);
            Assert.Equal("1.2.3.4", loaded.FindItem("rzmodule").UpdateItem.Version);

            Assert.Null(IxtelinStorable.LoadObject(typeof(UpdaterWorkList), spec, "missing.xml"));
            Assert.Equal(Storage_LoadResult.Failed_DataNotFound, spec.LoadResultLocal);

            StorageSpecification settings = NewSpec();
            Assert.True(Storage.WriteSetting(settings, "Location", @"C:\Games\WoW"));
            Assert.True(Storage.WriteSetting(settings, "Flag", 1));
            string location;
            int flag;
            Assert.True(Storage.ReadSetting(settings, "Location", out location));
            Assert.True(Storage.ReadSetting(settings, "Flag", out flag));
            Assert.Equal(@"C:\Games\WoW", location);
            Assert.Equal(1, flag);
            Assert.True(File.Exists(Path.Combine(settings.FolderName, "Flag")));
            Assert.False(Storage.ReadSetting(settings, "Unknown", out location));

            Assert.Equal(Storage.Project.ToString(), Storage.ProjectName);
            Assert.Equal(Storage.ProjectName, Path.GetFileName(Storage.ProjectFolder()));
            Assert.True(Directory.Exists(Storage.WindowsUserFolder(new[] { "Ixtelin", "Tests" })));
        }

        [Fact]
        public void EndpointAccountsAreSetUpFoundAndDeleted()
        {
            EndpointAccountManager manager = new EndpointAccountManager();
            string user = Guid.NewGuid().ToString("N");
            IxtelinEndpointAccount first = manager.SetupAccount(user, "Emily", "endpoint", "hash1");
            IxtelinEndpointAccount second = manager.SetupAccount(user + "2", "Emily", "endpoint", "hash2");
            Assert.NotEqual(first.AccountFile, second.AccountFile);
            Assert.Same(first, manager.SetupAccount(user.ToUpperInvariant(), "EMILY", "other", "hash3"));
            Assert.Equal("hash3", first.EndpointHash);

            EndpointAccountManager reloaded = new EndpointAccountManager();
            Assert.Equal("other", reloaded.FindAccount(user, "Emily").EndpointName);
            Assert.Null(reloaded.FindAccount(user, null));

            reloaded.DeleteAccount(reloaded.FindAccount(user, "Emily"));
            reloaded.DeleteAccount(reloaded.FindAccount(user + "2", "Emily"));
            Assert.False(File.Exists(first.AccountFile));
            Assert.Null(new EndpointAccountManager().FindAccount(user, "Emily"));
        }

        [Fact]
        public void RememberedLoginSurvivesSaveAndLoad()
        {
            string user = "offline" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(user));
            new SavedCredentials(user, "secret").SaveCredentials();
            RzLogin login = new RzLogin(encoded, true, AccountMode.Offline);

            Assert.Equal(LoginStatus.NotLoggedIn, login.Login("wrong").Status);
            LoginResponse response = login.Login("secret");
            try
            {
                Assert.Equal(LoginStatus.Success, response.Status);
                Assert.True(Storage.CurrentUser.OfflineMode);

                RzLogins logins = RzLogins.Load();
                Assert.Equal(encoded, logins.LastLoginUserName);
                Assert.Equal(encoded, logins.lastLogin.UserName);
                Assert.True(logins.AutoLoginEnabled);
            }
            finally
            {
                Storage.Logout();
            }
        }

        // The work list that the update client fills and the update manager works through.
        [Fact]
        public void WorkListPersistsAndCompletes()
        {
            // The machine's work lists are put back afterwards.
            string folder = new StorageSpecification { UserPreference = Storage_UserPreference.AllUsers, Project = Storage.Project, ProjectFolder = "Updater" }.FolderName;
            string[] files = { Path.Combine(folder, "CurrentWorkList.xml"), Path.Combine(folder, "PreviousWorkList.xml") };
            byte[][] kept = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            try
            {
                UpdaterWorkList list = new UpdaterWorkList();
                list.Add("RzA", "1.0");
                list.Add("RzB", "2.0");
                list.FindItem("RzA").UpdateAction = UpdaterWorkAction.Download;
                list.UpdatesRequired = 1;
                UpdaterWorkList.Current = list;
                UpdaterWorkList.UpdateServerInfo(new DateTime(2026, 1, 2), "127.0.0.1");

                UpdaterWorkList current = UpdaterWorkList.Current;
                Assert.Equal("127.0.0.1", current.LastServerCheckIPAddress);
                Assert.Equal(new DateTime(2026, 1, 2), current.LastServerCheckTime);
                UpdaterWorkItem item = current.FindItem(new IxtelinUpdate { Name = "rza" });
                Assert.Equal(UpdaterWorkAction.Download, item.UpdateAction);

                current.ItemCompleted(item);
                Assert.Equal(UpdaterWorkResult.Complete, UpdaterWorkList.Current.FindItem("RzA").UpdateResult);
                Assert.Equal(1, UpdaterWorkList.Current.UpdatesCompleted);

                current.InstallationCompleted();
                Assert.Equal(UpdaterOverallResult.Succeeded, UpdaterWorkList.Previous.UpdateResult);
                Assert.Equal(0, UpdaterWorkList.Current.UpdatesRequired);
            }
            finally
            {
                for (int i = 0; i < files.Length; i++)
                {
                    if (kept[i] == null) File.Delete(files[i]);
                    else File.WriteAllBytes(files[i], kept[i]);
                }
            }
        }

        // S7: manifests and the files they name.
        [Fact]
        public void ManifestModulesAreParsedAndDownloaded()
        {
            XDocument manifest = XDocument.Parse(
                "<manifest><module_list>" +
                "<module><name>RzA</name><version>1.2</version><description>&lt;b&gt;New&lt;/b&gt; driver</description><admin_privilege_required>true</admin_privilege_required><installation_priority>2</installation_priority><usb_pid>bad</usb_pid></module>" +
                "<module><name>RzB</name><version>3.0</version><always_execute>yes</always_execute></module>" +
                "</module_list></manifest>");
            var modules = IxtelinUpdate.ParseModuleList(manifest);
            Assert.Equal(new[] { "RzA", "RzB" }, modules.Select(m => m.Name));
            Assert.Equal("New driver", modules[0].Description);
            Assert.True(modules[0].AdminPrivilegeRequired);
            Assert.Equal(2UL, modules[0].InstallationPriority);
            Assert.Equal(0UL, modules[0].USBProductID);
            Assert.Equal(string.Empty, modules[1].Description);
            Assert.Equal(string.Empty, modules[1].ReleaseNotes);
            Assert.False(modules[1].AlwaysExecute);

            IxtelinUpdate.AddModules(modules, manifest);
            Assert.Equal(4, modules.Count);
            Assert.Empty(IxtelinUpdate.ParseModuleList(XDocument.Parse("<manifest/>")));

            using (HttpListener listener = StartFileServer(Encoding.UTF8.GetBytes("installer bytes"), out string url))
            {
                string target = Path.Combine(TestUtil.NewFolder("s7"), "RzA.exe");
                ManualResetEvent done = new ManualResetEvent(false);
                Exception error = null;
                modules[0].DownloadURL = url + "RzA.exe";
                Assert.NotNull(modules[0].DownloadFile(target, (s, e) => { error = e.Error; done.Set(); }, null));
                Assert.True(done.WaitOne(10000));
                Assert.Null(error);
                Assert.Equal("installer bytes", File.ReadAllText(target));
                modules[0].DownloadURL = "not a url";
                Assert.Null(modules[0].DownloadFile(target, null, null));
            }
        }

        private static HttpListener StartFileServer(byte[] content, out string url)
        {
            int port = new Random().Next(20000, 60000);
            url = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(result =>
            {
                HttpListenerContext context = listener.EndGetContext(result);
                context.Response.OutputStream.Write(content, 0, content.Length);
                context.Response.Close();
            }, null);
            return listener;
        }

        // S8: safe writes, the crypto round trip, and the 10-second rule for server settings.
        [Fact]
        public void SafeFileReplacesAndDeletes()
        {
            string file = Path.Combine(TestUtil.NewFolder("s8"), "data.txt");
            SafeFile.WriteAllText(file, "one");
            SafeFile.WriteAllText(file, "two");
            SafeFile.WriteAllLines(file + ".lines", new[] { "a", "b" });
            SafeFile.WriteAllBytes(file + ".bin", new byte[] { 1, 2 });
            Assert.Equal("two", File.ReadAllText(file));
            Assert.Equal(new[] { "a", "b" }, File.ReadAllLines(file + ".lines"));
            Assert.Equal(new byte[] { 1, 2 }, SafeFile.ReadAllBytes(file + ".bin"));
            Assert.False(File.Exists(file + ".temp") || File.Exists(file + ".backup"));
            Assert.Null(SafeFile.ReadAllBytes(file + ".missing"));

            SafeFile.SafeDelete(file);
            Assert.False(SafeFile.Exists(file));
            Assert.False(SafeFile.Exists(null));
        }

        [Fact]
        public void CryptoRoundTrips()
        {
            string secret = IxtelinCrypto.Encrypt("p@ssw0rd ü");
            Assert.NotEqual("p@ssw0rd ü", secret);
            Assert.Equal("p@ssw0rd ü", IxtelinCrypto.Decrypt(secret));
            Assert.Equal(string.Empty, IxtelinCrypto.Encrypt(null));
        }

        [Fact]
        public void ServerSettingIsNewerOnlyPastTenSeconds()
        {
            SettingDefinition server = new SettingDefinition { Path = @"Tests\" + Guid.NewGuid().ToString("N"), Name = "profile.xml" };
            Assert.True(new SettingUpdater(server).ServerIsNewer());

            StorageSpecification local = new StorageSpecification { Project = Storage.Project, ProjectFolder = server.Path };
            string file = Path.Combine(Storage.StorageFolder(local), server.Name);
            File.WriteAllText(file, "local");
            DateTime written = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, written);

            // The server's time is local, here in a zone that is not UTC.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                server.LocalTime = written.ToLocalTime().AddSeconds(10);
                Assert.False(new SettingUpdater(server).ServerIsNewer());
                server.LocalTime = written.ToLocalTime().AddSeconds(11);
                SettingUpdater updater = new SettingUpdater(server);
                Assert.Equal(file, updater.LocalFilename);
                Assert.True(updater.ServerIsNewer());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
