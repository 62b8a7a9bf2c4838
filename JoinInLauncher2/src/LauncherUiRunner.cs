/*
 * Drives one launcher session after the update decision has been made. A reload-all request
 * deletes the local config record and reruns the update without restarting anything. A normal run
 * updates, restarts the background process unless that is disabled, then starts the browser with
 * augmented arguments. It shares the process lock with the update process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JoinInLauncher2.Common;
using static JoinInLauncher2.Common.Resources.Constants;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2
{
    public class LauncherUiRunner
    {
        private readonly LauncherProcess process;
        private readonly IAppConfig appConfig;
        private readonly IArguementManager arguementManager;
        private readonly IFileEnvironment fileEnvironment;
        private readonly IFileIO fileIO;
        private readonly IMachineDetails machineDetails;
        private readonly IProcessHandler processHandler;
        private readonly IProcessLock processLock;

        public LauncherUiRunner(LauncherProcess process, IAppConfig appConfig, IArguementManager arguementManager, IFileEnvironment fileEnvironment, IFileIO fileIO, IMachineDetails machineDetails, IProcessHandler processHandler, IProcessLock processLock) 
        {
            this.process = process;
            this.appConfig = appConfig;
            this.arguementManager = arguementManager;
            this.fileEnvironment = fileEnvironment;
            this.fileIO = fileIO;
            this.machineDetails = machineDetails;
            this.processHandler = processHandler;
            this.processLock = processLock;
        }

        public void Run()
        {
            // Reload-all skips both the background restart and the browser launch.
            if (arguementManager.Contains(Flags.ReloadAll))
            {
                RunReloadAll();
            }
            else
            {
                process.RunProcess();
                
                if (!arguementManager.Contains(Flags.NoBackground))
                {
                    RestartBackgroundProcess();
                }
                OpenBrowser();
            }
        }

        private void RunReloadAll()
        {
            // Deleting the local config record makes the following run compare against no local
            // state.
            fileIO.Delete(Path.Combine(fileEnvironment.ProgramDataFolder, RenreniaFiles.ConfigRecord));
            process.RunProcess();
        }

        public void RestartBackgroundProcess()
        {
            if (processHandler.IsProcessRunning(ProcessNames.LauncherBackground))
            {
                // The kill proceeds whether or not the lock was acquired, and the lock is released
                // only if this call took it.
                var lockSuccess = processLock.Lock();
                processHandler.KillProcess(ProcessNames.LauncherBackground);
                if (lockSuccess)
                {
                    processLock.Release();
                }
            }

            var exePath = Path.Combine(fileEnvironment.ExecutableFolder, FilesInSameFolder.LauncherBackground);
            // The background process is always started again, even if none was running before.
            processHandler.RunProcess(exePath, Flags.JoinInOn);
        }

        public void OpenBrowser() {
            var exePath = Path.Combine(fileEnvironment.ExecutableFolder, FilesInSameFolder.LauncherBrowser);
            processHandler.RunProcess(exePath, PrepareBrowserArguements());
        }

        private string[] PrepareBrowserArguements()
        {
            // Starts from every launch argument unchanged, then appends extras in a fixed order.
            IEnumerable<string> args = arguementManager.GetAll();
            if (appConfig.Token != null)
            {
                // The flag and the machine id are concatenated into one argument, and only when a
                // token is configured; computing Id may query hardware or run the browser
                // executable.
                args = args.Append(Flags.OldMachineId + machineDetails.Id);
            }

            args = args.Append("--disable-gpu-compositing");

            // ReSharper doesn't realize that arrays implement IEnumerable<T> which means setting specific args will prevent the default arguements from working so this needs to be explicitly an array for that to work.
            return args.ToArray();
        }
    }
}
