/*
 * Runs as the application context of a helper process. It launches processes described by requests
 * that another process sends over a named pipe. The constructor hooks Application.Idle, and on the
 * first idle tick OnIdle sets the running flag and starts a worker thread through ProcessMessages.
 * That thread connects to the pipe, reads one serialized RzProcess request at a time, and starts
 * the described process. It waits for that process and writes the same object back with its exit
 * code. When the pipe closes, breaks or yields unreadable data, the loop stops and the process
 * exits with code 0.
 */
using Ixtelin.Emily.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

namespace Ixtelin.AIOInstallManager {
    class AdminApplicationContext: ApplicationContext {
        private ILogger _logger;
        /// <summary>
        /// Guards OnIdle so that only one worker thread is started, even though Idle fires many
        /// times.
        /// </summary>
        private bool running;
        private Thread RUMThread;

        public AdminApplicationContext(ILogger aLogger) {
            _logger = aLogger;
            running = false;
            Application.Idle += OnIdle;
        }

        private void ProcessMessages() {
            RUMThread = new Thread((object o) => {
                bool threadDone = false;

                try {
                    NamedPipeClientStream pipeStream = new NamedPipeClientStream(Utilities.RUMNamedPipeName);
                    // Connect has no timeout here, so the worker blocks until the pipe server
                    // exists.
                    pipeStream.Connect();

                    // Loop forever until server goes away.
                    while(!threadDone) {
                        try {
                            // A new formatter with RzProcessBinder reads one object per pass. If
                            // the object is not an RzProcess, the cast throws
                            // InvalidCastException, which the general catch logs before the loop
                            // reads again.
                            BinaryFormatter formatter = new BinaryFormatter { Binder = new RzProcessBinder() };
                            RzProcess procData = (RzProcess)formatter.Deserialize(pipeStream);
                            // Requests that do not ask for elevation are logged and skipped, and
                            // nothing is written back for them.
                            if(!procData.RunElevated) {
                                _logger.Debug("{0}: RunElevated should be true; something went awry: [{1}]",
                                    MethodBase.GetCurrentMethod().Name, procData.ToString());
                                continue;
                            }

                            ProcessStartInfo procStartInfo = Utilities.MakeProcessStartInfo(
                                procData.FileName, procData.Arguments, procData.WorkingDirectory,
                                procData.RunElevated);
                            _logger.Debug("{0}: in ProcessMessages  start process for {1}",
                                MethodBase.GetCurrentMethod().Name, procData.FileName);
                            _logger.Debug("{0}: process start info: [{1}]",
                                MethodBase.GetCurrentMethod().Name, procStartInfo);
                            // If starting or waiting fails, the general catch below logs it, no
                            // reply is sent, and the loop goes on to the next request.
                            Process proc = Process.Start(procStartInfo);
                            proc.WaitForExit();
                            // Id is reset and ExitCode is filled before the object is sent back as
                            // the reply.
                            procData.Id = 0;
                            procData.ExitCode = proc.ExitCode;
                            proc.Dispose();
                            _logger.Debug("{0}: Returned from process in ProcessMessages for {1}, exit code: {2}",
                                MethodBase.GetCurrentMethod().Name, procData.FileName, procData.ExitCode);
                            formatter.Serialize(pipeStream, procData);
                            _logger.Debug("{0}: after Serialize in ProcessMessages for {1}",
                                MethodBase.GetCurrentMethod().Name, procData.FileName);
                            // Blocks until the other end has read the reply, so the next
                            // Deserialize waits on a drained pipe.
                            pipeStream.WaitForPipeDrain();
                            _logger.Debug("{0}: after WaitForPipeDrain in ProcessMessages for {1}",
                                MethodBase.GetCurrentMethod().Name, procData.FileName);
                        } catch(ObjectDisposedException exception) {
                            // ObjectDisposed, IO and Serialization errors end the loop; any other
                            // exception only logs and the next request is read.
                            _logger.Debug("{0}: Server pipe closed; quitting this thread. [{1}]",
                                    MethodBase.GetCurrentMethod().Name, exception.ToString());
                            threadDone = true;
                        } catch(IOException exception) {
                            _logger.Debug("{0}: Server pipe broke; quitting this thread. [{1}]",
                                    MethodBase.GetCurrentMethod().Name, exception.ToString());
                            threadDone = true;
                        } catch(SerializationException exception) {
                            _logger.Debug("{0}: Serialization error; quitting this thread. [{1}]",
                                    MethodBase.GetCurrentMethod().Name, exception.ToString());
                            threadDone = true;
                        } catch(Exception exception) {
                            _logger.Debug("{0}: Launching admin sub-process failed. [{1}]",
                                    MethodBase.GetCurrentMethod().Name, exception.ToString());
                        }
                    }

                    // The flag is cleared, but Environment.Exit follows right away, so OnIdle gets
                    // no chance to start a new thread.
                    running = false;
                } catch(Exception exception) {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, exception.ToString());
                }

                // Reached after the loop ends or after connecting fails; exiting with code 0 also
                // ends the message loop this context drives.
                Environment.Exit(0);
            });

            // ManagedThreadId is already assigned when the Thread object is created, so the name
            // can use it before Start.
            RUMThread.Name = string.Format("RUMThread (ID: {0})", RUMThread.ManagedThreadId);
            RUMThread.Start(this);
        }

        private void OnIdle(object sender, EventArgs e) {
            // The first idle tick starts the worker; later ticks find running set and do nothing.
            if(!running) {
                running = true;
                ProcessMessages();
            }
        }
    }
}
