using System;
using System.Collections.Generic;
using Velveren.Core;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;

namespace Velveren.App
{
    public partial class App : Application
    {
        public static Window? MainWindow { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            AppNotificationManager.Default.Register();
            MainWindow = new MainWindow();
            MainWindow.Activate();
        }
    }

    public sealed class JobState
    {
        public required string ProjectId { get; init; }
        public BackupPhase Phase { get; set; }
        public string Message { get; set; } = "Backup wird vorbereitet";
        public long DoneBytes { get; set; }
        public long TotalBytes { get; set; }
        public string Label { get; set; } = "";
        public string? CurrentFile { get; set; }
        public List<MailboxProgress> Mailboxes { get; set; } = new();
        public bool Auto { get; set; }
        public HistoryEntry? Result { get; set; }

        public ProgressUnit Unit { get; set; }

        /// <summary>
        /// Relies on enum order: every phase from Planning through Finalizing, inclusive, counts as
        /// running.
        /// </summary>
        public bool IsRunning => Phase is >= BackupPhase.Planning and <= BackupPhase.Finalizing;

        /// <summary>
        /// A zero or negative total yields 0, and overshoot is capped, so 150 of 100 reads 1.0.
        /// </summary>
        public double Fraction => TotalBytes > 0
            ? Math.Min(1.0, DoneBytes / (double)TotalBytes)
            : 0.0;
    }
}
