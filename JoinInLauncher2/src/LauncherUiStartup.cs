/*
 * Performs pre-window startup checks for the launcher. It waits briefly when another instance
 * holds the lock, and it decides from the arguments and running processes whether the update
 * process should run. Otherwise it launches the browser with the original arguments. Its lock
 * attempts release only what they acquired.
 */
using System;
using System.IO;
using static JoinInLauncher2.Common.Resources.Constants;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2
{
    public class LauncherUiStartup
    {
        private readonly IArguementManager arguementManager;
        private readonly IFileEnvironment fileEnvironment;
        private readonly IProcessHalter processHalter;
        private readonly IProcessHandler processHandler;
        private readonly IProcessLock processLock;

        public LauncherUiStartup(IArguementManager arguementManager, IFileEnvironment fileEnvironment, IProcessHalter processHalter, IProcessHandler processHandler, IProcessLock processLock)
        {
            this.arguementManager = arguementManager;
            this.fileEnvironment = fileEnvironment;
            this.processHalter = processHalter;
            this.processHandler = processHandler;
            this.processLock = processLock;
        }
        public void HaltIfMultipleInstancesAreRunning()
        {
            // The && short-circuits, so the lock is tried only when a matching process is running;
            // if the lock cannot be taken, no wait happens.
            if (processHandler.IsProcessRunning() && processLock.Lock())
            {
                processHalter.Halt(TimeSpan.FromSeconds(1));
                processLock.Release();
            }
        }

        /// <summary>
        /// Check order matters: reload-all wins even when the browser is running, and a running
        /// browser otherwise vetoes the other flags.
        /// </summary>
        public bool CheckIfLauncherProcessShouldRun()
        {
            if (arguementManager.Contains(Flags.ReloadAll))
            {
                return true;
            }
            if (processHandler.IsProcessRunning(ProcessNames.JoinInBrowser))
            {
                return false;
            }
            if (arguementManager.Contains(Flags.RenreniaMode))
            {
                return true;
            }
            if (arguementManager.Contains(Flags.WindowNameSA))
            {
                return true;
            }

            // With no recognised flag, the launcher process is skipped and only the browser is
            // opened.
            return false;
        }

        public void OpenBrowser()
        {
            // Launching proceeds even if the lock is held elsewhere; only a lock taken here is
            // released.
            var lockSuccess = processLock.Lock();

            var exePath = Path.Combine(fileEnvironment.ExecutableFolder, FilesInSameFolder.LauncherBrowser);
            // Passes the raw arguments, without the extras LauncherUiRunner adds.
            processHandler.RunProcess(exePath, arguementManager.GetAll());

            if (lockSuccess)
            {
                processLock.Release();
            }
        }
    }
}
