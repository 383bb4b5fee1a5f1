using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Ixtelin.AIOInstallManager;
using Ixtelin.Emily.Common;
using Xunit;

namespace Ixtelin.Tests
{
    public class AIOInstallManagerTests
    {
        private const string Program = "IxtelinAIOInstallManager.exe";

        private static string Module(string name, string file, bool admin)
        {
            return string.Format("<module><display_name>{0}</display_name><file_name>{1}</file_name><installer_arguments>/quiet</installer_arguments><admin_privilege_required>{2}</admin_privilege_required></module>",
                name, file, admin ? "true" : "false");
        }

        private static string NewBundle(string name, string modules)
        {
            string dir = TestUtil.NewFolder(name);
            File.WriteAllText(Path.Combine(dir, "manifest.xml"), "<module_list>" + modules + "</module_list>");
            return dir;
        }

        // A stand-in installer: records its name and arguments in installed.txt, ends with exitCode.
        private static void Installer(string dir, string file, int exitCode)
        {
            TestUtil.Script(dir, file, "installed.txt", exitCode);
        }

        private static string Installed(string dir)
        {
            string path = Path.Combine(dir, "installed.txt");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        // A1: the program runs in its own domain from the bundle folder, so it is the program the
        // admin helper is started from. Its entry window lists the bundle; Install runs both
        // installers, the admin one through the helper, and the program ends.
        [Fact]
        public void EntryWindowListsTheBundleAndInstallRunsBoth()
        {
            string dir = NewBundle("a1", Module("Ixtelin Naga Mouse", "mouse.sh", true) + Module("Ixtelin Orbweaver Keypad", "keypad.sh", false));
            File.SetLastWriteTime(Path.Combine(dir, "manifest.xml"), new DateTime(2015, 12, 2, 21, 45, 0));
            Installer(dir, "mouse.sh", 0);
            Installer(dir, "keypad.sh", 0);
            foreach (string file in Directory.GetFiles(TestUtil.BinDir))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));

            AppDomain domain = AppDomain.CreateDomain("a1", null, new AppDomainSetup { ApplicationBase = dir });
            Thread program = new Thread(() => domain.ExecuteAssembly(Path.Combine(dir, Program)));
            program.Start();
            domain.DoCallBack(ReadEntryWindowAndInstall);
            Assert.True(program.Join(60000));

            Assert.Equal("Ixtelin Naga Mouse|Ixtelin Orbweaver Keypad|Installer Created: 21:45 12/02/2015", domain.GetData("entry"));
            Assert.Equal("mouse.sh /quiet\nkeypad.sh /quiet\n", Installed(dir));
            AppDomain.Unload(domain);
        }

        // Runs in the program's domain: waits for the entry window, reads it and presses Install.
        private static void ReadEntryWindowAndInstall()
        {
            Form entry = null;
            for (int i = 0; i < 300 && entry == null; i++, Thread.Sleep(100))
                entry = Application.OpenForms.OfType<AIOInstallManagerEntry>().FirstOrDefault(f => f.Visible);
            entry.Invoke((Action)(() =>
            {
                string names = string.Join("|", ((ListBox)entry.Controls["listBoxItem"]).Items.Cast<string>());
                AppDomain.CurrentDomain.SetData("entry", names + "|" + entry.Controls["labelDate"].Text);
            }));
            entry.BeginInvoke((Action)(() => ((Button)entry.Controls["btnInstall"]).PerformClick()));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<module_list/>")]
        [InlineData("not xml")]
        public void WithoutAnInstallerListInstallIsDisabled(string manifest)
        {
            string dir = TestUtil.NewFolder("a1-none");
            if (manifest != null)
                File.WriteAllText(Path.Combine(dir, "manifest.xml"), manifest);
            using (AIOInstallManagerEntry entry = new AIOInstallManagerEntry(new InstallManager(dir)))
            {
                entry.Show();
                Assert.False(entry.Controls["btnInstall"].Enabled);
                Assert.Empty(((ListBox)entry.Controls["listBoxItem"]).Items);
            }
        }

        // A2: a failing installer (bad exit code, or missing) stops the install before the next one
        // and shows the error window with ErrorText2.
        [Theory]
        [InlineData("fail.sh")]
        [InlineData("missing.sh")]
        public void FailingInstallerShowsTheErrorWindow(string failing)
        {
            string dir = NewBundle("a2", Module("Ixtelin Naga Mouse", failing, false) + Module("Ixtelin Orbweaver Keypad", "keypad.sh", false));
            Installer(dir, "fail.sh", 2);
            Installer(dir, "keypad.sh", 0);
            InstallManager manager = new InstallManager(dir);
            Assert.True(manager.PreInstall());

            manager.ProceedInstall();

            Assert.Equal(AIOInstallCompeletionStatus.Failed, manager.CompeletionStatus);
            Assert.DoesNotContain("keypad.sh", Installed(dir));
            using (AIOInstallManagerError error = Application.OpenForms.OfType<AIOInstallManagerError>().Single())
                Assert.Equal("One or more components could not be installed. Please run the installer again.", error.Controls["label2"].Text);
        }

        [Fact]
        public void UnsupportedOSShowsErrorText3()
        {
            InstallManager manager = new InstallManager(TestUtil.NewFolder("a2-os")) { CompeletionStatus = AIOInstallCompeletionStatus.UnsupportedOS };
            using (AIOInstallManagerError error = new AIOInstallManagerError(manager))
            {
                error.Show();
                Assert.Equal("Synapse Tournament Drivers can only be installed on Windows 7 or higher.", error.Controls["label2"].Text);
            }
        }

        // A3: started the way Utilities.LaunchApp starts it, the helper skips a request that is not
        // elevated, runs the elevated one and answers with its exit code, and ends with the pipe, or
        // at a message that is no RzProcess.
        [Fact]
        public void HelperModeRunsThePipedProcessAndAnswersItsExitCode()
        {
            string dir = TestUtil.NewFolder("a3");
            Installer(dir, "setup.sh", 7);
            NamedPipeServerStream pipe = new NamedPipeServerStream(Utilities.RUMNamedPipeName);
            using (Process helper = Process.Start(Utilities.MakeProcessStartInfo(Path.Combine(TestUtil.BinDir, Program), Utilities.AdminHelperSwitch, TestUtil.BinDir, true)))
            {
                pipe.WaitForConnection();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(pipe, new RzProcess { FileName = Path.Combine(dir, "setup.sh"), Arguments = "skipped", WorkingDirectory = dir });
                formatter.Serialize(pipe, new RzProcess { FileName = Path.Combine(dir, "setup.sh"), Arguments = "/quiet", WorkingDirectory = dir, RunElevated = true });

                Assert.Equal(7, ((RzProcess)formatter.Deserialize(pipe)).ExitCode);
                Assert.Equal("setup.sh /quiet\n", Installed(dir));
                pipe.Dispose();
                Assert.True(helper.WaitForExit(10000));
            }
            Assert.True(TestUtil.HelperEndsAtAMessageThatIsNoRzProcess(Path.Combine(TestUtil.BinDir, Program)));
        }

        // Elevated, LaunchApp starts the current program as its helper. Here that is the test host,
        // which has no helper mode and ends at once: LaunchApp fails instead of waiting forever.
        [Fact]
        public void ElevatedLaunchFailsWhenTheHelperNeverConnects()
        {
            Assert.Throws<IOException>(() => Utilities.LaunchApp("/bin/true", string.Empty, TestUtil.NewFolder("launch"), true, true));
        }
    }
}
