/*
 * Contract for pushing a status message to the UI.
 */
namespace JoinInLauncher2.Utilities
{
    public interface IUiUpdater
    {
        void UpdateMessageBox(string message);
    }
}
