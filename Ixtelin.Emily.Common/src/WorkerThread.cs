using System.ComponentModel;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// BackgroundWorker that stores its argument and handlers once. Cancellation is always enabled;
    /// progress reporting is enabled only when a progress handler is given.
    /// </summary>
    public class WorkerThread : BackgroundWorker
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private object WorkerObject { get; set; } //Parameter object to be provided to WorkerTask

        private ProgressChangedEventHandler ProgressHandler { get; set; } //EventHandler that will be called when worker notifies of progress

        private RunWorkerCompletedEventHandler CompletedHandler { get; set; } //EventHandler that will be called when worker has completed its task

        public WorkerThread(object workerObject, DoWorkEventHandler workerTask, ProgressChangedEventHandler progressHandler, RunWorkerCompletedEventHandler completedHandler)
        {
            this.ProgressHandler = progressHandler;
            this.CompletedHandler = completedHandler;

            DoWork                  += workerTask;
            ProgressChanged         += progressHandler;
            RunWorkerCompleted      += completedHandler;

            WorkerObject            = workerObject;
            WorkerReportsProgress   = (progressHandler != null);
            WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Runs the Worker asynchronously, providing the configured parameter object to the configured task
        /// </summary>
        public void RunASync()
        {
            // Throws InvalidOperationException if it is called while the worker is still busy.
            RunWorkerAsync(this.WorkerObject);
        }

        /// <summary>
        /// Notifies progress to this worker if progress is supported, invokes the configured EventHandler with provided percentage value.
        /// </summary>
        /// <param name="percent">Percentage completed by the worker's task</param>
        public void NotifyProgress(int percent)
        {
            // Calls the handler directly on the caller's thread, with WorkerObject as sender. This
            // is not the ProgressChanged event, so it skips BackgroundWorker's marshaling to the
            // caller's context.
            if (this.ProgressHandler != null)
            {
                ProgressChangedEventArgs args = new ProgressChangedEventArgs(percent, this.WorkerObject);
                this.ProgressHandler.Invoke(this.WorkerObject, args);
            }
        }

        /// <summary>
        /// Notifies this worker thus invoking the configured EventHandler after its task is completed.
        /// </summary>
        /// <param name="args">arguments to the WorkerCompleted Handler</param>
        public void NotifyComplete(RunWorkerCompletedEventArgs args)
        {
            // Calls the completion handler directly. It also fires through RunWorkerCompleted, so
            // calling this as well runs the handler twice.
            if (this.CompletedHandler != null)
            {
                this.CompletedHandler.Invoke(this.WorkerObject, args);
            }
        }

        /// <summary>
        /// Cancels this worker if allowed by the worker task.
        /// </summary>
        public void Cancel()
        {
            // Only sets CancellationPending; the task must poll it and stop on its own.
            CancelAsync();
        }
    }
}
