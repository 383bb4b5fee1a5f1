/*
 * Runs the snapshot check as a host module on a background thread. Init subscribes to login
 * completion and starts a pass at once. Each completed login starts another pass, but only when
 * none is running, since _mainThread stays non-null while a pass is alive. A pass waits ten
 * seconds and skips the work when no user is logged in or the user is offline. Otherwise it saves
 * a fresh snapshot when none is stored or when it differs from the stored one. Shutdown
 * unsubscribes, signals the pass to stop and waits for it.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Management;

using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;

namespace Ixtelin.SystemInfo
{
    public class SystemInfoModule : ModuleBase
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// start sets this field and the pass clears it when it exits. keepRunning is the stop
        /// signal: Shutdown clears it and the pass polls it.
        /// </summary>
        private Thread _mainThread = null;
        private bool keepRunning = true;

        public override void Init(IModuleController controller, ModuleInfo moduleInfo)
        {
            Singleton<MainStorage>.Instance.LoginComplete += new LoginComplete(EmilyLoginComplete);
            start();
        }

        /// <summary>
        /// A failure creating or starting the thread is only logged; the module then carries on
        /// with no pass running.
        /// </summary>
        private void start()
        {
            try
            {
                if (null == _mainThread)
                {
                    _mainThread = new Thread(Execute);
                    // The name carries the process id; for process 4242 it is 'SystemInfo::4242'.
                    _mainThread.Name = string.Format("SystemInfo::{0}", Process.GetCurrentProcess().Id);
                    // A background thread does not keep the process alive while a pass is still
                    // running.
                    _mainThread.IsBackground = true;
                    // Reset here because Shutdown may have cleared it before a later login starts
                    // a new pass.
                    keepRunning = true;
                    _mainThread.Start();
                }
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception : {1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void Shutdown()
        {
            try
            {
                _logger.Debug("SystemInfo::Shutdown requested");
                // A module that is shut down no longer starts a pass on a login.
                Singleton<MainStorage>.Instance.LoginComplete -= new LoginComplete(EmilyLoginComplete);
                // The pass clears _mainThread when it ends, so the thread is read once.
                Thread thread = _mainThread;
                if(thread != null)
                {
                    keepRunning = false;
                    // Blocks until the pass exits. During the initial wait this takes about 100 ms
                    // at most. If processSystemInfo is already running, Join waits for it to
                    // finish, because that method does not check keepRunning.
                    thread.Join();
                    _mainThread = null;
                }
                _logger.Debug("SystemInfo::Shutdown completed");
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception : {1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public override void DeviceAdded(uint vid, uint pid, int handle)
        {
        }

        public override void DeviceRemoved(uint vid, uint pid, int handle)
        { }

        private void EmilyLoginComplete(IxtelinUser currentUser)
        {
            start();
        }

        private void Execute()
        {
            try
            {
                string loc = Assembly.GetExecutingAssembly().Location;
                string fileVersion = FileVersionInfo.GetVersionInfo(loc).FileVersion;
                _logger.Debug("SystemInfo::Started, vers={0}", fileVersion);

                // The deadline is 10,000 ms after the current TickCount. Sleeping 100 ms per turn
                // gives about 100 checks of keepRunning before the pass goes on.
                int waitEndTick = Environment.TickCount + (10 * 1000);
                while (keepRunning && (Environment.TickCount < waitEndTick))
                {
                    Thread.Sleep(100);
                }

                // A stop requested during the wait skips the whole pass.
                if (keepRunning)
                {
                    if (null == Singleton<MainStorage>.Instance.CurrentUser)
                    {
                        _logger.Debug("SystemInfo::Process-Not Logged In");
                        return;
                    }
                    if (Singleton<MainStorage>.Instance.CurrentUser.OfflineMode)
                    {
                        _logger.Debug("SystemInfo::Process-Offline mode");
                        return;
                    }
                    processSystemInfo();
                }
            }
            catch (ThreadAbortException)
            {
                _logger.Debug("SystemInfo::ThreadAborted");
            }
            catch (ThreadInterruptedException)
            {
                _logger.Debug("SystemInfo::ThreadInterrupted");
            }
            finally
            {
                // Cleared on every exit path, so a later login can start a new pass.
                _mainThread = null;
                _logger.Debug("SystemInfo::exiting");
            }
        }

        /// <summary>
        /// Every exception is logged and swallowed, so a failed load, query or save does not end
        /// the module or reach the host.
        /// </summary>
        private void processSystemInfo()
        {
            try
            {
                String systemid = SystemInfoUtil.SystemID();
                SystemInfo oldSysInfo = SystemInfo.LoadLocal(systemid);
                if (null == oldSysInfo)
                {
                    _logger.Debug("SystemInfo::{0} - not found, create new", systemid);
                    SystemInfo newSysInfo = SystemInfo.Query();
                    newSysInfo.Save();
                    return;
                }

                // On any difference the whole fresh snapshot replaces the stored one, including
                // fields that IsChanged does not compare.
                SystemInfo currentSysInfo = SystemInfo.Query();
                if (currentSysInfo.IsChanged(oldSysInfo))
                {
                    _logger.Debug("SystemInfo::{0} - found - has changes", systemid);
                    currentSysInfo.Save();
                    return;
                }
                _logger.Debug("SystemInfo::{0} - found - no changes", systemid);
            }
            catch (UnauthorizedAccessException)
            {
                _logger.Debug("SystemInfo::access denied");
            }
            catch (Exception exp)
            {
                _logger.Debug(exp, "SystemInfo::failed");
            }
        }
    }
}
