using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DeskKeeper.App.Services;
using DeskKeeper.App.ViewModels;

namespace DeskKeeper.App;

/// <summary>
/// Desk Keeper runs from the tray: closing the window hides it, and a background
/// timer executes whichever schedules have come due. The tray is a convenience;
/// if it cannot be created, or the Shell is unavailable, the app falls back to a
/// normal visible window rather than trapping the user in a hidden,
/// uninterruptible process.
/// </summary>
public partial class App : Application
{
    private TrayIcon? _tray;
    private ScheduleRunner? _scheduler;
    private UpdateService? _updates;
    private bool _toldAboutTray;

    /// <summary>True when launched by Task Scheduler at startup: begin hidden.</summary>
    public bool StartInTray { get; init; }

    /// <summary>True once Exit has been chosen, so closing no longer hides to tray.</summary>
    public bool IsExiting { get; private set; }

    public App()
    {
        DispatcherUnhandledException += OnUnhandledException;
        // Closing or hiding the last window does not end the process; only Shutdown() does, which
        // is what lets the app live on in the tray.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    #region Startup and lifetime

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var window = new MainWindow();
        MainWindow = window;
        // Relies on MainWindow setting a MainViewModel as its DataContext; any other type throws
        // here.
        var viewModel = (MainViewModel)window.DataContext;

        try
        {
            _tray = new TrayIcon(
                showMainWindow: ShowMainWindow,
                getTrayFolders: () => viewModel.Rules.Folders.Select(f => (f.Name, f.Path)),
                cleanFolder: folderPath => { ShowMainWindow(); viewModel.CleanFolder(folderPath); },
                exitApplication: ExitApplication);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            // No tray: without it the window must stay usable; closing means exit.
            _tray = null;
        }

        // The scheduler and update notices always get a notifier; without a tray their messages
        // are simply dropped.
        INotifier notifier = (INotifier?)_tray ?? new SilentNotifier();

        // Posted to the dispatcher so the tray notification is raised on the UI thread.
        viewModel.Updates.UpdateReady += version => Dispatcher.BeginInvoke(() =>
            notifier.Notify(
                "A Desk Keeper update is ready",
                "Version " + version + " is downloaded. It installs the next time Desk Keeper restarts. Click to restart now.",
                viewModel.Updates.RestartToUpdate));

        _scheduler = new ScheduleRunner(viewModel, notifier, ShowMainWindow);
        _scheduler.Start();

        // Kept so a real exit (tray "Exit", or a Velopack restart) can apply a staged
        // update. Hiding to the tray deliberately leaves it staged instead.
        _updates = viewModel.Updates;

        // Start hidden only when a tray icon exists; otherwise a hidden window would leave no way
        // to reach or exit the app.
        if (!StartInTray || _tray is null)
            window.Show();
    }

    /// <summary>True when the tray icon exists, so closing the window may hide rather than exit.</summary>
    public bool HasTray => _tray is not null;

    /// <summary>Brings the main window forward and gives it focus.</summary>
    public void ShowMainWindow()
    {
        if (MainWindow is not { } window) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // A normal-priority Activate is sometimes refused by Windows, leaving the
        // window shown but behind everything. Briefly exclusive Topmost reliably
        // raises it, then releases the window back to normal stacking.
        window.Topmost = true;
        window.Topmost = false;
    }

    /// <summary>Called when the window is hidden to tray, so the owner learns the app is still resident.</summary>
    public void OnHiddenToTray()
    {
        // The notice appears only on the first hide of each run.
        if (_toldAboutTray) return;
        _toldAboutTray = true;
        _tray?.Notify(
            "Desk Keeper is still running",
            "It waits here so your schedules can run. Right-click this icon to exit.",
            ShowMainWindow);
    }

    /// <summary>Really exits: removes the tray icon and lets the app shut down.</summary>
    public void ExitApplication()
    {
        // Set before Shutdown so the window's closing logic treats this as a real exit rather than
        // hiding to the tray.
        IsExiting = true;
        _scheduler?.Stop();
        // The user is deliberately leaving the app, so it is a safe moment to swap in a
        // downloaded update; it would otherwise only land on the next Velopack restart.
        _updates?.InstallOnExitIfReady();
        _tray?.Dispose();
        // Cleared so OnExit does not dispose the same icon a second time.
        _tray = null;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers shutdowns that bypass ExitApplication; after ExitApplication the field is already
        // null.
        _tray?.Dispose();
        base.OnExit(e);
    }

    #endregion

    #region Unhandled UI errors

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            $"Something went wrong:\n\n{e.Exception.Message}\n\nAny files already moved can be put back from History.",
            "Desk Keeper",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking it handled keeps the process running after the message instead of terminating.
        e.Handled = true; // ViewModel-level errors are reported in-UI; this only guards true bugs
    }

    #endregion

    /// <summary>Fallback notifier used only when the tray icon is unavailable.</summary>
    private sealed class SilentNotifier : INotifier
    {
        public void Notify(string title, string text, Action? onClick = null) { }
    }
}
