/*
 * Runs a Windows Forms message loop that, once the loop first goes idle, starts a background
 * thread which connects to a named pipe and serves launch requests. Each request arrives as a
 * serialized RzProcess, and the thread starts that program with its file name, arguments and
 * working directory. It then waits for the program to finish and writes the same object back with
 * the exit code. The loop ends when the pipe closes, breaks or yields bad data, and the whole
 * process then exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

using Ixtelin.Emily.Common;

namespace Ixtelin.UpdateManager
{
    internal class AdminApplicationContext : ApplicationContext
    {
        private ILogger _logger;
        /// <summary>
        /// Guards OnIdle so the pipe thread is created only once, even though Idle fires many
        /// times.
        /// </summary>
        private bool running;
        private Thread RUMThread;


        public AdminApplicationContext(ILogger aLogger)
        {
            _logger = aLogger;
            running = false;
            // Starting the worker from Idle rather than here means it begins only once
            // Application.Run has the message loop going.
            Application.Idle += OnIdle;
        }


        private void ProcessMessages()
        {
            RUMThread = new Thread(new ParameterizedThreadStart(delegate(object o)
            {
                bool done = false;

                try
                {
                    NamedPipeClientStream pipeStreamClient = new NamedPipeClientStream(Utilities.RUMNamedPipeName);
                    // Connect without a timeout blocks until the server end of the pipe accepts;
                    // if it throws, the outer catch logs it and the process exits.
                    pipeStreamClient.Connect();

                    while (!done)
                    {
                        try
                        {
                            // Deserialize the RzProcess passed to us (no other type is made) and launch
                            // the process with elevated privilege.
                            BinaryFormatter serializer = new BinaryFormatter { Binder = new RzProcessBinder() };
                            // Blocks until the next request has been read in full from the pipe.
                            RzProcess process = (RzProcess)serializer.Deserialize(pipeStreamClient);

                            // A request not marked elevated is only logged and gets no reply.
                            if (process.RunElevated)
                            {
                                ProcessStartInfo psi = Utilities.MakeProcessStartInfo(process.FileName, process.Arguments, process.WorkingDirectory, process.RunElevated);
                                _logger.Debug("{0}: process start info: [{1}]", MethodBase.GetCurrentMethod().Name, psi);
                                Process p = Process.Start(psi);
                                // Waiting here means requests are handled one at a time, in the
                                // order they arrive.
                                p.WaitForExit();
                                process.Id = 0; // This Id is worthless; we would have to store all process handles
                                // and then use GetExitCodeProcess to determine whether it is still running.  Let the client side
                                // Monitor thread handle this task (just like it does with processes that it launches itself).
                                process.ExitCode = p.ExitCode;
                                p.Dispose();
                                _logger.Debug("{0}: Returned from process: [{1}]", MethodBase.GetCurrentMethod().Name, process);
                                // The reply reuses the request object, so the sender gets back its
                                // own fields plus ExitCode and a zeroed Id; WaitForPipeDrain
                                // blocks until the other end has read it.
                                serializer.Serialize(pipeStreamClient, process);
                                pipeStreamClient.WaitForPipeDrain();
                            }
                            else
                                _logger.Debug("{0}: RunElevated should be true; something went awry: [{1}]", MethodBase.GetCurrentMethod().Name, process.ToString());
                        }
                        catch (ObjectDisposedException e)
                        {
                            _logger.Debug("{0}: Server pipe closed; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, e.ToString());
                            done = true;
                        }
                        catch (IOException e)
                        {
                            _logger.Debug("{0}: Server pipe broke; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, e.ToString());
                            done = true;
                        }
                        catch (SerializationException e)
                        {
                            _logger.Debug("{0}: Serialization error; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, e.ToString());
                            done = true;
                        }
                        catch (Exception e)
                        {
                            // Any other failure, such as a failed start, is logged, no reply is
                            // sent, and the loop waits for the next request.
                            _logger.Debug("{0}: Launching admin sub-process failed. [{1}]", MethodBase.GetCurrentMethod().Name, e.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, e.ToString());
                }

                // This ends the whole application, not just this thread.
                Environment.Exit(0);
            }));

            RUMThread.Name = String.Format("RUMThread (ID: {0})", RUMThread.ManagedThreadId);
            // The context is passed as the thread argument, but the delegate does not use it.
            RUMThread.Start(this);
        }

        private void OnIdle(object sender, EventArgs e)
        {
            if (!running)
            {
                running = true;
                ProcessMessages();
            }
        }
    }
}
