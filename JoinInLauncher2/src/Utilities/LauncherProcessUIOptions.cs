/*
 * Holds whether pagesets are downloaded even when local ones exist. The default is true; when
 * built from arguments, it is true only if the window-name or reload-all flag is present.
 */
using static JoinInLauncher2.Common.Resources.Constants;

namespace JoinInLauncher2.Utilities
{
    public class LauncherProcessUIOptions
    {
        public bool DownloadPagesets { get; set; } = true;

        public LauncherProcessUIOptions()
        {
        }
        
        public LauncherProcessUIOptions(IArguementManager arguementManager)
        {
            DownloadPagesets = arguementManager.Contains(Flags.WindowNameSA)
                                || arguementManager.Contains(Flags.ReloadAll);
        }
    }
}
