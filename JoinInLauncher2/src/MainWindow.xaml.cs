/*
 * Hosts the launcher window and runs the whole launcher session off the UI thread on a
 * BackgroundWorker. Status strings reported through UiUpdater arrive as progress user state and
 * update the bound BottomText property. When the worker finishes, the window closes. GetUiRunner
 * wires one shared set of config, file, argument and lock objects into both the update process and
 * the runner.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Utilities;

namespace JoinInLauncher2
{
    [ExcludeFromCodeCoverage]
    public partial class MainWindow : INotifyPropertyChanged
    {
        private string bottomText = "";
        
        public MainWindow()
        {
            InitializeComponent();
        }
        
        public void OnLoad(object sender, RoutedEventArgs e)
        {
            // WorkerReportsProgress must be true, or ReportProgress calls from UiUpdater would
            // throw.
            var backgroundWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
            };
            backgroundWorker.ProgressChanged += UpdateUiOnProgress;
            backgroundWorker.DoWork += RunLauncherProcess;
            backgroundWorker.RunWorkerCompleted += LauncherFinished;
            // Because the worker is started from the UI thread, ProgressChanged and
            // RunWorkerCompleted are raised back on that thread.
            backgroundWorker.RunWorkerAsync();
        }
        
        private void RunLauncherProcess(object? sender, DoWorkEventArgs e)
        {
            if (sender is not BackgroundWorker worker)
            {
                return;
            }

            var uiRunner = GetUiRunner(worker);
            // Runs synchronously on the worker thread; an exception here ends the worker and still
            // leads to LauncherFinished.
            uiRunner.Run();
        }

        private void UpdateUiOnProgress(object? sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is not string message)
            {
                return;
            }

            BottomText = message;
        }
        
        private void LauncherFinished(object? sender, RunWorkerCompletedEventArgs e)
        {
            // Closes the window whether the run succeeded, failed or was cancelled, since e.Error
            // is not inspected.
            Close();
        }

        private static LauncherUiRunner GetUiRunner(BackgroundWorker worker)
        {
            // The parameterless constructor reads the argument list already stored by startup,
            // because the list is static.
            var arguementManager = new ArguementManager();
            var options = new LauncherProcessUIOptions(arguementManager);
            var checksumValidator = new ChecksumValidator();
            var fileEnvironment = new FileEnvironment();
            var fileIO = new FileIO();
            var httpCaller = new HttpCaller();
            // The same lock instance is given to the update process and the runner, so both
            // coordinate through one object.
            var processLock = new ProcessLock();
            var appConfig = new AppConfig(fileIO, fileEnvironment);

            var process = new LauncherProcessUI(
                appConfig,
                checksumValidator,
                new FileDownloader(httpCaller, fileIO, checksumValidator, new ZipFileHandler()),
                fileEnvironment,
                fileIO,
                httpCaller,
                new DownloadLogger(new Logger(), new CurrentTime(), "UI"),
                processLock,
                new UiUpdater(worker),
                options
            );

            var uiRunner = new LauncherUiRunner(
                process,
                appConfig,
                arguementManager,
                fileEnvironment,
                fileIO,
                new MachineDetails(),
                new ProcessHandler(),
                processLock
            );

            return uiRunner;
        }

        public string BottomText
        {
            get => bottomText;
            set
            {
                // The change check avoids raising PropertyChanged for repeated identical messages.
                if (bottomText != value)
                {
                    bottomText = value;
                    NotifyPropertyChanged(nameof(BottomText));
                }
            }
        }

        private void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
