using System;
using System.Windows;
using License_Manager.SelectionWindow;

namespace License_Manager.Example
{
    /// <summary>
    /// Opens the computer selection dialog with a few names and prints the ones confirmed.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new ComputerSelectionWindow(new[] { "OFFICE-PC", "LAB-01", "LAB-02" });
            if (window.ShowDialog() == true)
            {
                Console.WriteLine(string.Join(Environment.NewLine, window.SelectedComputers));
            }
            app.Shutdown();
        }
    }
}
