/*
 * Shows a caption with a countdown that decreases once per second, then closes itself. The timer
 * fires on a thread-pool thread, so closing goes through the window's Dispatcher. Example:
 * starting from 10, the value shows 9 down to 0, and the window closes on the eleventh tick, about
 * eleven seconds in.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Windows;

namespace JoinInLauncher2.Windows
{
    [ExcludeFromCodeCoverage]
    public partial class ErrorWindowTimer : INotifyPropertyChanged
    {
        private int countdown;

        public ErrorWindowTimer(string caption, int timer)
        {
            Caption = caption;
            // Set before InitializeComponent, so bindings read the starting value when the window
            // loads.
            Countdown = timer;
            TimerCaller = new Timer(1000);
            TimerCaller.Elapsed += TimerCallerElapsed;
            TimerCaller.Start();
            InitializeComponent();
        }

        private void TimerCallerElapsed(object? sender, ElapsedEventArgs e)
        {
            if (Countdown == 0)
            {
                TimerCaller.Close();
                // Close must run on the UI thread, so it is marshalled with Dispatcher.Invoke from
                // the timer thread.
                Dispatcher.Invoke(new Action(() => Close()));
            }

            Countdown--;
        }

        public string Caption { get; }

        public int Countdown
        {
            get { return countdown; }
            private set
            {
                // Skips the notification when the value is unchanged.
                if (value == Countdown) return;
                countdown = value;
                NotifyPropertyChanged(nameof(Countdown));
            }
        }


        private Timer TimerCaller { get; }


        public void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
