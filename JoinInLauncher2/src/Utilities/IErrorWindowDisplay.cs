/*
 * Contract for showing a caption with a countdown value.
 */
namespace JoinInLauncher2.Utilities
{
    public interface IErrorWindowDisplay
    {
        public void ShowErrorWindow(string caption, int timer);
    }
}
