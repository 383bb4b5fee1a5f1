using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Launches processes, elevated ones through the program's own helper mode.
    /// </summary>
    public static class Utilities
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string RUMNamedPipeName = "IxtelinRUMPipe";

        /// <summary>
        /// The switch that makes a program's Main run its AdminApplicationContext.
        /// </summary>
        public const string AdminHelperSwitch = "/admin";

        public static ProcessStartInfo MakeProcessStartInfo(string fileName, string arguments, string workingDirectory, bool runElevated)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.UseShellExecute = runElevated;
            if (runElevated)
            {
                startInfo.Verb = "runas";
            }
            return startInfo;
        }

        /// <summary>
        /// Not elevated: starts the process here. Elevated: starts this program with
        /// AdminHelperSwitch, sends it the process through the RUM pipe and reads back the answer
        /// with the exit code, so the caller always waits in that case.
        /// </summary>
        public static RzProcess LaunchApp(string fileName, string arguments, string workingDirectory, bool runElevated, bool waitForExit)
        {
            RzProcess rzProcess = new RzProcess
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                RunElevated = runElevated
            };
            _logger.Debug("{0}: [{1}]", MethodBase.GetCurrentMethod().Name, rzProcess);

            if (!runElevated)
            {
                using (Process process = Process.Start(MakeProcessStartInfo(fileName, arguments, workingDirectory, false)))
                {
                    rzProcess.Id = process.Id;
                    if (waitForExit)
                    {
                        process.WaitForExit();
                        rzProcess.ExitCode = process.ExitCode;
                    }
                }
                return rzProcess;
            }

            using (NamedPipeServerStream pipeStreamServer = new NamedPipeServerStream(RUMNamedPipeName))
            {
                string helper = Util.GetProcessExeName();
                Process helperProcess = Process.Start(MakeProcessStartInfo(helper, AdminHelperSwitch, Path.GetDirectoryName(helper), true));

                // A helper that ends without connecting (no helper mode, crash) must not hang us.
                IAsyncResult connecting = pipeStreamServer.BeginWaitForConnection(null, null);
                while (!connecting.AsyncWaitHandle.WaitOne(500))
                {
                    if (helperProcess != null && helperProcess.HasExited)
                    {
                        throw new IOException(string.Format("{0} {1} exited without connecting to the pipe", helper, AdminHelperSwitch));
                    }
                }
                pipeStreamServer.EndWaitForConnection(connecting);

                BinaryFormatter formatter = new BinaryFormatter { Binder = new RzProcessBinder() };
                formatter.Serialize(pipeStreamServer, rzProcess);
                rzProcess = (RzProcess)formatter.Deserialize(pipeStreamServer);
                _logger.Debug("{0}: helper answered [{1}]", MethodBase.GetCurrentMethod().Name, rzProcess);
            }
            return rzProcess;
        }
    }
}
