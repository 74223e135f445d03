/*
 * Hosts the main view model and gives it two callbacks owned by this window: a folder picker and a
 * yes/no question. Closing only hides the window while the app has a tray and no exit is under
 * way. Otherwise closing starts the exit, unless one has already begun.
 */
using System.ComponentModel;
using System.Windows;
using DeskKeeper.App.ViewModels;
using Microsoft.Win32;

namespace DeskKeeper.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel(PickFolder, Confirm);
    }

    private string? PickFolder(string? startIn)
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder", InitialDirectory = startIn ?? "" };
        // ShowDialog returns a bool?, so a cancelled or dismissed dialog gives null.
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, "Desk Keeper", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Closing hides to the tray while there is one; without a tray, or on a real exit, the app ends.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        var app = (App)Application.Current;
        if (!app.IsExiting && app.HasTray)
        {
            e.Cancel = true;
            Hide();
            app.OnHiddenToTray();
        }
        else if (!app.IsExiting)
        {
            app.ExitApplication();
        }
        base.OnClosing(e);
    }
}
