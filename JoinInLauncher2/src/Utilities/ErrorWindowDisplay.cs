/*
 * Shows an ErrorWindowTimer modally, so the call blocks until that window closes.
 */
using System.Diagnostics.CodeAnalysis;
using JoinInLauncher2.Windows;

namespace JoinInLauncher2.Utilities
{
    [ExcludeFromCodeCoverage]
    public class ErrorWindowDisplay: IErrorWindowDisplay
    {
        public void ShowErrorWindow(string caption, int timer)
        {
            new ErrorWindowTimer(caption, timer).ShowDialog();
        }
    }
}
