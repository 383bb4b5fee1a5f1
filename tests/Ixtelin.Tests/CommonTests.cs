/*
 * Tests the shared library's helpers on this machine. Logging is checked by running the example
 * program as a child process and reading the log file it reports. The worker thread is driven
 * through its run, progress, completion and cancel paths, waiting on events instead of polling.
 * Settings, path names, the system description and the registry-driven language are checked
 * against their known values. Dialogs are opened for real, and a timer sends them key presses.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ixtelin.Emily.Common;
using Microsoft.Win32;
using Xunit;

namespace Ixtelin.Tests
{
    using SystemInfo = Ixtelin.Emily.Common.SystemInfo;

    public class CommonTests
    {
        // C1: the program's own log4net.config, found beside the program, writes the log file.
        [Fact]
        public void LoggingWritesTheProgramsLogFile()
        {
            string logs = TestUtil.NewFolder("c1");
            string output;
            // The log folder is quoted so that a path with spaces reaches the program as one
            // argument, and the run must exit with code 0.
            int code = TestUtil.RunMono(Path.Combine(TestUtil.BinDir, "CommonExample.exe"), "\"" + logs + "\"", out output);
            Assert.Equal(0, code);
            // The program must report exactly this path, under Ixtelin\Logs and named with the
            // current user, so a change to the folder layout or the file name breaks both asserts.
            string logFile = Path.Combine(logs, "Ixtelin", "Logs", "CommonExample_" + Environment.UserName + ".txt");
            Assert.Contains("Log file: " + logFile, output);
            string text = File.ReadAllText(logFile);
            Assert.Contains("Command line:", text);
            Assert.Contains("example finished", text);
        }

        // C2: the worker runs with its argument, reports progress and completes.
        [Fact]
        public void WorkerThreadRunsReportsAndCompletes()
        {
            ManualResetEvent done = new ManualResetEvent(false), reported = new ManualResetEvent(false);
            int progress = 0;
            object result = null;
            WorkerThread worker = null;
            // The worker is declared first so that the work lambda can capture it and call
            // ReportProgress. With argument 21, the result traces as 21 * 2 = 42.
            worker = new WorkerThread(21,
                (s, e) => { worker.ReportProgress(50); e.Result = (int)e.Argument * 2; },
                (s, e) => { Interlocked.Exchange(ref progress, e.ProgressPercentage); reported.Set(); },
                (s, e) => { result = e.Result; done.Set(); });
            worker.RunASync();
            // Without a synchronization context, progress is posted to the thread pool and may
            // arrive after completion.
            Assert.True(done.WaitOne(5000) && reported.WaitOne(5000));
            Assert.Equal(42, result);
            Assert.Equal(50, progress);

            // The value is checked at once, with no wait, so the handler must have run before
            // NotifyProgress returns.
            worker.NotifyProgress(75);
            Assert.Equal(75, progress);
        }

        [Fact]
        public void WorkerThreadCancels()
        {
            ManualResetEvent started = new ManualResetEvent(false), done = new ManualResetEvent(false);
            bool cancelled = false;
            WorkerThread worker = null;
            // With no progress handler, the worker reports that it does not report progress, which
            // the assert below relies on.
            worker = new WorkerThread(null,
                (s, e) => { started.Set(); while (!worker.CancellationPending) Thread.Sleep(10); e.Cancel = true; },
                null,
                (s, e) => { cancelled = e.Cancelled; done.Set(); });
            Assert.False(worker.WorkerReportsProgress);
            worker.RunASync();
            // Waiting for the start means Cancel lands while the work loop polls
            // CancellationPending. The loop then sets e.Cancel, so completion sees Cancelled as
            // true.
            started.WaitOne(5000);
            worker.Cancel();
            Assert.True(done.WaitOne(5000));
            Assert.True(cancelled);
        }

        // C3: helpers computed on this machine.
        [Fact]
        public void UtilReadsSettingsAndNames()
        {
            // The default's type picks the return type, and a key that is not set gives the
            // default back unchanged.
            Assert.True(Util.GetAppSetting("FlagOn", false));
            Assert.Equal(7, Util.GetAppSetting("Count", 7));
            Assert.Equal("ixtelin", Util.GetAppSetting("Name", "x"));
            Assert.Equal("fallback", Util.GetAppSetting("Missing", "fallback"));
            // A trailing separator is ignored and both separators are accepted. Null gives an
            // empty string rather than throwing.
            Assert.Equal("b", Util.LastDirectoryName(@"C:\a\b\"));
            Assert.Equal("b", Util.LastDirectoryName("/a/b"));
            Assert.Equal(string.Empty, Util.LastDirectoryName(null));
            Assert.Contains("<int", Util.GetDataContractAsXmlString(5));
            Assert.Equal(string.Empty, Util.GetDataContractAsXmlString(null));
        }

        [Fact]
        public void SystemInfoDescribesThisMachine()
        {
            // Both reads must return the same object, so later tests share this instance.
            SystemInfo info = Singleton<SystemInfo>.Instance;
            Assert.Same(info, Singleton<SystemInfo>.Instance);
            Assert.Equal(Environment.Is64BitOperatingSystem ? "x64" : "x86", info.Architecture);
            Assert.False(string.IsNullOrWhiteSpace(info.Manufacturer));
            Assert.Equal(info.Model, info.ToXML().Root.Element("model").Value);
            Assert.Equal("Microsoft Windows", info.PlatForm.Element("osname").Value);
        }

        [Fact]
        public void LocalizationFollowsTheRegistryLanguage()
        {
            // On a 64-bit system the value is written under Wow6432Node, and writing to
            // LocalMachine needs administrator rights.
            string keyPath = (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + @"Ixtelin\Emily";
            CLocalization loc = CLocalization.getInstance();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                    key.SetValue("CurLang", "1031");
                // The instance reads the registry only when asked, so each write must be followed
                // by this call.
                loc.retrieveRegistry();
                Assert.Equal("de", loc.getCulture().Name);
                Assert.Equal("10346", loc.getLocaleRegisterCode());

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                    key.SetValue("CurLang", "not a number");
                loc.retrieveRegistry();
                Assert.Equal("en-US", loc.getCulture().Name);
                Assert.Equal("Segoe UI", loc.getLocaleFont());
            }
            finally
            {
                // Passing false means a missing key is not an error. Rereading afterwards stops
                // the shared instance from keeping the test's language for the other tests.
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
                loc.retrieveRegistry();
            }
        }

        // C4: real dialogs; a timer presses keys on the open box the way a user would.
        private static void PressWhenOpen(Keys key, Action<RzMessageBox> check = null)
        {
            // A Forms timer ticks through the message loop that the modal dialog runs, so it still
            // fires while a Show call is blocking.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                RzMessageBox box = Application.OpenForms.OfType<RzMessageBox>().FirstOrDefault(f => f.Visible);
                if (box == null) return;
                // Stopping before the key is sent means each call presses exactly once.
                timer.Stop();
                if (check != null) check(box);
                Message msg = Message.Create(box.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
                object[] args = { msg, key };
                // ProcessCmdKey is not public, so it is called through reflection with a key-down
                // message, the way a typed key would reach it.
                typeof(RzMessageBox).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, args);
            };
            timer.Start();
        }

        [Fact]
        public void MessageBoxesAnswerTheirKeys()
        {
            string[] captions = null;
            Action<RzMessageBox> readCaptions = box => captions = box.Controls.OfType<Button>().Select(b => b.Text).ToArray();
            PressWhenOpen(Keys.Enter, readCaptions);
            RzMessageBox.ShowOK("Saved.");
            Assert.Equal(new[] { "OK" }, captions);

            PressWhenOpen(Keys.Enter, readCaptions);
            Assert.True(RzMessageBox.ShowYESNO("Log out?"));
            // Enter answers Yes, and the buttons are listed in control order, No before Yes. N and
            // Escape below both answer No.
            Assert.Equal(new[] { "No", "Yes" }, captions);
            PressWhenOpen(Keys.N);
            Assert.False(RzMessageBox.ShowYESNO("Log out?"));
            PressWhenOpen(Keys.Escape);
            Assert.False(RzMessageBox.ShowYESNO("Log out?"));

            PressWhenOpen(Keys.Y, readCaptions);
            // The first caption acts as the Yes answer, so Y picks Install, and the buttons are
            // listed as Later, Install.
            Assert.True(RzMessageBox.ShowButtons("Install now?", "Install", "Later"));
            Assert.Equal(new[] { "Later", "Install" }, captions);
        }

        [Fact]
        public void PendingBoxStaysOpenUntilCancelled()
        {
            // ShowPending returns without blocking, and DoEvents lets the box become visible
            // before it is checked.
            RzMessageBox box = RzMessageBox.ShowPending("Uploading");
            Application.DoEvents();
            Assert.True(box.Visible);
            Assert.Equal("Working...", box.Controls.OfType<Button>().Single().Text);
            // Cancel hides the box and returns Cancel itself.
            Assert.Equal(DialogResult.Cancel, box.Cancel());
            Assert.False(box.Visible);
        }
    }
}
