using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.UpdateClient;
using Ixtelin.UpdateManager;
using Xunit;

namespace Ixtelin.Tests
{
    /// <summary>
    /// 002 SyroTix and 003 UpdateManager.exe: check, stage, apply, uninstall, language. The work
    /// list is the machine's (project Emily), emptied before each test.
    /// </summary>
    public class UpdateTests
    {
        private static readonly string Catalogue = Path.Combine(TestUtil.BinDir, "catalogue");
        private static readonly string Manager = Path.Combine(TestUtil.BinDir, "UpdateManager.exe");

        public UpdateTests()
        {
            string updater = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "Emily", "Updater");
            if (Directory.Exists(updater))
                Directory.Delete(updater, true);
        }

        private static IxtelinUpdate Update(string name, string version, uint pid = 0)
        {
            return new IxtelinUpdate { Name = name, DisplayName = name, Version = version, FileName = name + ".sh", USBProductID = pid };
        }

        private static UpdaterWorkAction Queued(string name)
        {
            UpdaterWorkItem item = UpdaterWorkList.Current.FindItem(name);
            return item == null ? UpdaterWorkAction.None : item.UpdateAction;
        }

        // U1: a product and a PID are checked against the stand-in's catalogue; a product it does
        // not list gives no updates, and either way the server check is recorded.
        [Fact]
        public void CheckForUpdatesListsWhatTheCloudOffers()
        {
            using (CloudFixture cloud = new CloudFixture(Catalogue))
            {
                SyroTix client = SyroTix.Instance;
                client.UnregisterAllUpdates();
                client.RegisterForProductUpdates("Unknown");
                SyroTixList list = new SyroTixList();
                DateTime before = DateTime.Now.AddSeconds(-1);

                Assert.False(client.CheckForUpdates(ref list));
                Assert.Empty(list);
                Assert.Equal("127.0.0.1", client.LastServerCheckIPAddress);
                Assert.InRange(client.LastServerCheckTime, before, DateTime.Now);

                client.RegisterForProductUpdates("Synapse");
                client.RegisterForDeviceUpdatesByPid(0x0043);
                Assert.True(client.CheckForUpdates(ref list));
                Assert.Equal(new[] { "RzSynapse 2.1.0.0 Download", "RzNagaFirmware 1.3.0.0 Download" }, list.Select(i => i.moduleName + " " + i.newVersion + " " + i.action));
                Assert.Equal(2, UpdaterWorkList.Current.UpdatesRequired);
                client.UnregisterAllUpdates();
            }
        }

        // U2: installed versions go into the current and the previous list, and an update is
        // queued only when it is newer than the installed version.
        [Fact]
        public void InstalledModuleVersionsDecideWhatIsPending()
        {
            Assert.True(SyroTix.Instance.AddInstalledModuleVersion("RzA", "1.2.0.0"));
            Assert.Equal(UpdaterWorkResult.Succeeded, UpdaterWorkList.Current.FindItem("RzA").UpdateResult);
            Assert.Equal("1.2.0.0", UpdaterWorkList.Previous.FindItem("RzA").UpdateItem.Version);

            Assert.False(UpdaterWorkList.IsUpdatePending(new List<IxtelinUpdate> { Update("RzA", "1.2.0.0"), Update("RzA", "1.1.9") }, 0));
            Assert.True(UpdaterWorkList.IsUpdatePending(new List<IxtelinUpdate> { Update("RzA", "1.10.0.0") }, 0));
            Assert.Equal(UpdaterWorkAction.Download, Queued("RzA"));
            Assert.Equal(1, UpdaterWorkList.Current.UpdatesRequired);
        }

        // A whole file already downloaded is queued as UpdateCached, a partial one is downloaded.
        [Theory]
        [InlineData(3, UpdaterWorkAction.UpdateCached)]
        [InlineData(2, UpdaterWorkAction.Download)]
        public void AWholeDownloadedFileIsCached(int cachedBytes, UpdaterWorkAction action)
        {
            IxtelinUpdate update = Update("RzB", "2.0");
            update.FileSize = 3;
            Directory.CreateDirectory(Path.GetDirectoryName(UpdaterWorkList.DownloadPath(update)));
            File.WriteAllBytes(UpdaterWorkList.DownloadPath(update), new byte[cachedBytes]);

            Assert.True(UpdaterWorkList.IsUpdatePending(new List<IxtelinUpdate> { update }, 0));
            Assert.Equal(action, Queued("RzB"));
        }

        // A device's own module is compared with its firmware version when it gave one; "0.0.0.0"
        // (no answer) falls back to the work list; text versions are compared as text.
        [Theory]
        [InlineData("1.3.0.0", "1.3.0.0", false)]
        [InlineData("1.2.0.0", "1.3.0.0", true)]
        [InlineData("0.0.0.0", "1.0.0.0", false)]
        [InlineData("0.0.0.0", "1.1.0.0", true)]
        [InlineData("0.0.0.0", "beta", true)]
        public void FirmwareModulesAreComparedWithTheDevice(string firmware, string offered, bool pending)
        {
            SyroTix.Instance.AddInstalledModuleVersion("RzFirmware", "1.0.0.0");
            List<IxtelinUpdate> updates = new List<IxtelinUpdate> { Update("RzFirmware", offered, 0x43) };
            Assert.Equal(pending, UpdaterWorkList.IsUpdatePendingWithFWVersion(updates, 0x43, firmware));
        }

        // CheckForUpdates lists "*RzService" as "RzService"; PerformUpdates applies the caller's
        // choice for it to the work list, and with nothing left to do starts no manager. (The
        // throwing callback keeps a wrong launch from ending the test host.)
        [Fact]
        public void PerformUpdatesAppliesTheCallersChoiceToRenamedModules()
        {
            UpdaterWorkList.IsUpdatePending(new List<IxtelinUpdate> { Update("*RzService", "2.0") }, 0);
            SyroTix client = SyroTix.Instance;
            client.ShutdownCallback = () => { throw new InvalidOperationException("no launch in the test host"); };
            try
            {
                Assert.False(client.PerformUpdates(new SyroTixList { new SyroTixItem("RzService", "0.0.0.0", "2.0", UpdaterWorkAction.Skip) }));
                Assert.Equal(UpdaterWorkAction.Skip, Queued("*RzService"));
                Assert.Equal(0, UpdaterWorkList.Current.UpdatesRequired);
            }
            finally
            {
                client.ShutdownCallback = null;
            }
        }

        // U3 and M1 from the caller's start: the example checks, PerformUpdates stages
        // UpdateManager.exe in the temp folder and starts it with /s: and /t:; it downloads and
        // installs the two modules in priority order (the admin one through its helper) and
        // relaunches the example, which finds nothing left to update.
        [Fact]
        public void PerformUpdatesInstallsThroughTheStagedManagerAndRelaunchesTheCaller()
        {
            string example = Path.Combine(TestUtil.BinDir, "UpdateClient.exe");
            using (CloudFixture cloud = new CloudFixture(Catalogue))
            {
                string output;
                Assert.Equal(0, TestUtil.RunMono(example, "--server " + cloud.Server.BaseUrl + " Synapse 0x0043", out output, 120000));

                string[] lines = output.Split('\n');
                Assert.Contains("  RzSynapse 0.0.0.0 -> 2.1.0.0 Download 143 B", lines);
                int firmware = Array.IndexOf(lines, "installer: Naga firmware 1.3.0.0 (nagafw.sh /quiet)");
                int synapse = Array.IndexOf(lines, "installer: Ixtelin Synapse 2.1.0.0 (synapse.sh /S)");
                Assert.True(firmware > 0 && synapse > firmware, output);
                Assert.Contains("Ixtelin \"Example\" Update: Succeeded, 2 of 2 installed.", lines);
                Assert.Contains(lines, l => l.StartsWith("After updating: checked 127.0.0.1 at ") && l.EndsWith(": 0 update(s)"));
            }
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "RzRazor", "UpdateManager.exe.config")));
            // The relaunched caller's check has kept the completed items.
            UpdaterWorkList list = UpdaterWorkList.Current;
            Assert.Equal(2, list.WorkList.Count);
            Assert.All(list.WorkList, i => Assert.Equal(UpdaterWorkResult.Complete, i.UpdateResult));
            Assert.Equal(example, list.CallerToReload);
            Assert.Equal("2.1.0.0", UpdaterWorkList.Previous.FindItem("RzSynapse").UpdateItem.Version);
        }

        // M1's failures: a download that fails and an installer that fails are marked so, keep
        // their installed version in the previous list, and the caller is still relaunched with
        // its arguments; an installer exiting with its reboot code counts as installed.
        [Fact]
        public void FailedDownloadsAndInstallsAreKeptForTheNextCheck()
        {
            string dir = TestUtil.NewFolder("m1"), log = Path.Combine(dir, "run.txt");
            UpdaterWorkList previous = new UpdaterWorkList();
            previous.Add("RzBad", "1.0");
            UpdaterWorkList.Previous = previous;
            UpdaterWorkList list = new UpdaterWorkList { CallerToReload = TestUtil.Script(dir, "caller.sh", log, 0) };
            list.CallerToReloadArguments.Add("--updated x");
            foreach (var m in new[] { Tuple.Create("RzBad", 3, ""), Tuple.Create("RzReboot", 45, "45"), Tuple.Create("RzLost", 0, "") })
            {
                IxtelinUpdate update = Update(m.Item1, "2.0");
                update.InstallerRebootExitCode = m.Item3;
                update.DownloadURL = "http://127.0.0.1:1/" + m.Item1;
                TestUtil.Script(Path.GetDirectoryName(UpdaterWorkList.DownloadPath(update)), update.FileName, log, m.Item2);
                list.WorkList.Add(new UpdaterWorkItem { UpdateItem = update, UpdateAction = m.Item1 == "RzLost" ? UpdaterWorkAction.Download : UpdaterWorkAction.UpdateCached });
            }
            UpdaterWorkList.Current = list;

            string output;
            Assert.Equal(1, TestUtil.RunMono(Manager, "/s:Emily", out output));

            list = UpdaterWorkList.Current;
            Assert.Equal(new[] { UpdaterWorkResult.InstallationFailed, UpdaterWorkResult.Complete, UpdaterWorkResult.DownloadFailed }, list.WorkList.Select(i => i.UpdateResult).ToArray());
            Assert.Equal(UpdaterOverallResult.Failed, list.UpdateResult);
            Assert.Equal(new[] { "RzBad 1.0", "RzReboot 2.0" }, UpdaterWorkList.Previous.WorkList.Select(i => i.UpdateItem.Name + " " + i.UpdateItem.Version));
            Assert.Equal("RzBad.sh \nRzReboot.sh \ncaller.sh --updated x\n", File.ReadAllText(log));
        }

        [Fact]
        public void WithoutAProjectTheManagerShowsItsUsage()
        {
            string output;
            Assert.Equal(1, TestUtil.RunMono(Manager, "/s:Nothing", out output));
            Assert.Contains("usage: UpdateManager.exe /s:<project>", output);
        }

        // M2: started the way Utilities.LaunchApp starts it, the helper runs the piped process and
        // answers with its exit code, and ends with the pipe, or at a message that is no RzProcess.
        [Fact]
        public void HelperModeRunsThePipedProcessAndAnswersItsExitCode()
        {
            string dir = TestUtil.NewFolder("m2"), log = Path.Combine(dir, "run.txt");
            NamedPipeServerStream pipe = new NamedPipeServerStream(Utilities.RUMNamedPipeName);
            using (Process helper = Process.Start(Utilities.MakeProcessStartInfo(Manager, Utilities.AdminHelperSwitch, TestUtil.BinDir, true)))
            {
                pipe.WaitForConnection();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(pipe, new RzProcess { FileName = TestUtil.Script(dir, "setup.sh", log, 9), Arguments = "/quiet", WorkingDirectory = dir, RunElevated = true });

                Assert.Equal(9, ((RzProcess)formatter.Deserialize(pipe)).ExitCode);
                Assert.Equal("setup.sh /quiet\n", File.ReadAllText(log));
                pipe.Dispose();
                Assert.True(helper.WaitForExit(10000));
            }
            Assert.True(TestUtil.HelperEndsAtAMessageThatIsNoRzProcess(Manager));
        }

        // M3: /ZZZz runs each subfolder's uninstaller, the one its RzUninstaller.xml names (with its
        // arguments) or else its first .exe, elevated through the helper; loose files are not run.
        // (A Linux exit status has 8 bits, so 45063, the reboot code, arrives as 7 here.)
        [Fact]
        public void UninstallModeRunsEachFoldersUninstaller()
        {
            string dir = TestUtil.NewFolder("m3"), log = Path.Combine(dir, "run.txt");
            TestUtil.Script(Path.Combine(dir, "a"), "remove.sh", log, 0);
            TestUtil.Script(Path.Combine(dir, "a"), "other.exe", log, 0);
            File.WriteAllText(Path.Combine(dir, "a", "RzUninstaller.xml"), "<RzUninstaller><Uninstaller><Executable>remove.sh</Executable><Arguments>/x /quiet</Arguments></Uninstaller></RzUninstaller>");
            TestUtil.Script(Path.Combine(dir, "b"), "uninstall.exe", log, 45063);
            TestUtil.Script(dir, "loose.exe", log, 0);

            string output;
            Assert.Equal(0, TestUtil.RunMono(Manager, "/ZZZz " + dir, out output));
            Assert.Equal(new[] { "remove.sh /x /quiet", "uninstall.exe " }, File.ReadAllLines(log).OrderBy(l => l));

            // A folder relative to the working directory, the program's folder here, is found too.
            string relative = Path.GetFileName(dir);
            TestUtil.Script(Path.Combine(TestUtil.BinDir, relative, "c"), "uninstall.exe", log, 0);
            try
            {
                Assert.Equal(0, TestUtil.RunMono(Manager, "/ZZZz " + relative, out output));
                Assert.Equal(new[] { "remove.sh /x /quiet", "uninstall.exe ", "uninstall.exe " }, File.ReadAllLines(log).OrderBy(l => l));
            }
            finally
            {
                Directory.Delete(Path.Combine(TestUtil.BinDir, relative), true);
            }
        }

        // M4: the saved choice is read back from the registry; the default is the UI language,
        // else the user's, when supported.
        [Fact]
        public void LanguageChoiceIsSavedAndTheDefaultFollowsTheCulture()
        {
            LanguageSelector.FindByCode("1036").SaveLanguage("UpdateTests");
            Assert.Equal("French", LanguageSelector.ReadRegistry("UpdateTests").LanguageName);
            Assert.Null(LanguageSelector.ReadRegistry("UpdateTests-none"));

            CultureInfo ui = CultureInfo.CurrentUICulture, user = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("German", LanguageSelector.FindDefaultLanguage().LanguageName);
                CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
                CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
                Assert.Equal("Japanese", LanguageSelector.FindDefaultLanguage().LanguageName);
            }
            finally
            {
                CultureInfo.CurrentUICulture = ui;
                CultureInfo.CurrentCulture = user;
            }
        }
    }
}
