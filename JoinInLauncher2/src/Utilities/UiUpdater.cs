/*
 * Forwards status messages to a BackgroundWorker as progress reports. The message travels as user
 * state with a percentage of 0, so the worker's owner receives it on its progress handler.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Utilities
{
    [ExcludeFromCodeCoverage]
    internal class UiUpdater : IUiUpdater
    {
        private readonly BackgroundWorker worker;

        public UiUpdater(BackgroundWorker worker)
        {
            this.worker = worker;
        }

        public void UpdateMessageBox(string message)
        {
            // Throws unless the worker was created with WorkerReportsProgress enabled.
            worker.ReportProgress(0, message);
        }
    }
}
