/*
 * Blocks startup on specific hardware when a registry protection flag is active. Both conditions
 * must hold: the registry value must equal "1", and a machine product name must match the fixed
 * list. On a block, it shows a fixed message for a fixed countdown.
 */
using System.Linq;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2.Services
{
    public class ThirdPartyBlockerTobii : IThirdPartyBlocker
    {
        public static readonly string DisplayMessage = "Sorry, you cannot browse the internet with this device.";
        public static readonly int DisplayTimer = 10;

        private readonly IErrorWindowDisplay errorWindowDisplay;
        private readonly IMachineDetails machineDetails;
        private readonly IRegistryIO registryIO;

        /// <summary>
        /// Matched by exact, case-sensitive string equality against the machine product names.
        /// </summary>
        private readonly string[] tobiiNames = ["TDG13", "TDG16", "TD13L", "TD16L"];

        public ThirdPartyBlockerTobii(IErrorWindowDisplay errorWindowDisplay,
            IMachineDetails machineDetails,
            IRegistryIO registryIO)
        {
            this.errorWindowDisplay = errorWindowDisplay;
            this.machineDetails = machineDetails;
            this.registryIO = registryIO;
        }

        public bool IsBlocked()
        {
            // The registry check runs first, so the hardware query is skipped when the flag is
            // off.
            if (!IsIntouchLockOn())
            {
                return false;
            }

            if (!IsTobiiDevice())
            {
                return false;
            }

            return true;
        }

        private bool IsIntouchLockOn()
        {
            // Any value other than the exact string "1", including a missing value, counts as off.
            return registryIO.Read("HKEY_CURRENT_USER\\Software\\Lovelysoft\\InTouchLock", "IsProtectionActive") == "1";
        }

        private bool IsTobiiDevice()
        {
            return machineDetails.Names.Intersect(tobiiNames).Any();
        }

        public void OnBlock()
        {
            errorWindowDisplay.ShowErrorWindow(DisplayMessage, DisplayTimer);
        }
    }
}
