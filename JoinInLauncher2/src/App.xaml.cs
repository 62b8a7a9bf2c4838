/*
 * Runs each third-party blocker at application startup, and the first one that reports a block
 * shows its message and shuts the application down. Otherwise it builds a LauncherUiStartup from
 * the command-line arguments and waits briefly if another instance holds the process lock. It then
 * decides whether the launcher process should run. When it should not, it opens the browser and
 * shuts down.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Services;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2
{
    [ExcludeFromCodeCoverage]
    public partial class App
    {
        /// <summary>
        /// Each entry is checked in list order, and only the first blocker that reports a block
        /// acts.
        /// </summary>
        private readonly IEnumerable<IThirdPartyBlocker> blockerList = new List<IThirdPartyBlocker>
        {
            new ThirdPartyBlockerTobii(new ErrorWindowDisplay(), new MachineDetails(), new RegistryIO()),
        };

        private void AppStartup(object sender, StartupEventArgs e)
        {
            foreach (var item in blockerList)
            {
                if (item.IsBlocked())
                {
                    // OnBlock runs before Shutdown so the blocker's message is shown while the
                    // application is still alive.
                    item.OnBlock();
                    Shutdown();
                    // Return stops startup so no further blockers or launcher work run after a
                    // block.
                    return;
                }
            }

            var uiStartup = new LauncherUiStartup(
                new ArguementManager(e.Args),
                new FileEnvironment(),
                new ProcessHalter(),
                new ProcessHandler(),
                new ProcessLock());

            // Runs before the run decision so a concurrent instance gets a moment to finish first.
            uiStartup.HaltIfMultipleInstancesAreRunning();

            if (!uiStartup.CheckIfLauncherProcessShouldRun())
            {
                uiStartup.OpenBrowser();
                Shutdown();
            }
        }
    }
}
