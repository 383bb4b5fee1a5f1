/*
 * Exercises the common library in one pass. It configures log4net with a log folder taken from the
 * first argument and prints system and locale details from shared instances. It then runs a
 * WorkerThread that reports progress and, when `--dialogs` is given, shows three message boxes.
 * Main waits up to five seconds on an event that the worker's completion handler sets.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ixtelin.Emily.Common;

namespace CommonExample
{
    /// <summary>
    /// The caller's part for 006: CommonExample.exe [logFolder] [--dialogs]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // A first argument that begins with `--` is a switch, not a folder, so
            // `CommonExample.exe --dialogs` falls back to the common application data folder.
            string logFolder = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Log4netLogger.Configure("CommonExample", "log4net.config", logFolder);
            ILogger logger = new Log4netLogger(typeof(Program));
            logger.Info("example started");
            Console.WriteLine("Log file: {0}", Log4netLogger.LogFileName());

            SystemInfo info = Singleton<SystemInfo>.Instance;
            Console.WriteLine("Machine: {0} {1} {2}, {3} {4}", info.OSName, info.OSVersion, info.Architecture, info.Manufacturer, info.Model);
            Console.WriteLine("Culture: {0}, font {1}", CLocalization.getInstance().getCulture(), CLocalization.getInstance().getLocaleFont());

            ManualResetEvent done = new ManualResetEvent(false);
            // With an argument of 3 the loop reports 33, 66 and 100 percent, because `100 * i / 3`
            // uses integer division.
            WorkerThread worker = new WorkerThread(3,
                (s, e) => { for (int i = 1; i <= (int)e.Argument; i++) ((WorkerThread)s).ReportProgress(100 * i / (int)e.Argument); e.Result = "done"; },
                (s, e) => Console.WriteLine("Progress: {0}%", e.ProgressPercentage),
                (s, e) => { Console.WriteLine("Worker: {0}", e.Result); done.Set(); });
            worker.RunASync();
            // The wait ends after 5000 ms even if the event was never set, and its result is
            // ignored, so the program goes on either way.
            done.WaitOne(5000);

            if (Array.IndexOf(args, "--dialogs") >= 0)
            {
                RzMessageBox.ShowOK("Settings saved.");
                Console.WriteLine("Yes/No: {0}", RzMessageBox.ShowYESNO("Log out now?"));
                Console.WriteLine("Buttons: {0}", RzMessageBox.ShowButtons("Install the update?", "Install", "Later"));
            }
            logger.Info("example finished");
            return 0;
        }
    }
}
