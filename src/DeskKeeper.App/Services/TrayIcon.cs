using System.Drawing;
using System.Windows.Forms;

namespace DeskKeeper.App.Services;

/// <summary>The tray icon: open, "Clean …" for each saved folder, exit; and its notices.</summary>
public sealed class TrayIcon : INotifier, IDisposable
{
    private readonly NotifyIcon _icon;
    private Action? _onNoticeClick;

    public TrayIcon(Action showMainWindow, Func<IEnumerable<(string Name, string Path)>> getTrayFolders,
        Action<string> cleanFolder, Action exitApplication)
    {
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "Desk Keeper",
            ContextMenuStrip = new ContextMenuStrip(),
        };
        // The menu is built each time it opens, so it always lists the folders saved now.
        _icon.ContextMenuStrip.Opening += (_, _) =>
        {
            var items = _icon.ContextMenuStrip.Items;
            items.Clear();
            items.Add("Open Desk Keeper", null, (_, _) => showMainWindow());
            foreach (var (name, path) in getTrayFolders())
                items.Add($"Clean {name}", null, (_, _) => cleanFolder(path));
            items.Add(new ToolStripSeparator());
            items.Add("Exit", null, (_, _) => exitApplication());
        };
        // A menu with no items is never opened, so it starts with one; Opening replaces it.
        _icon.ContextMenuStrip.Items.Add("Open Desk Keeper");
        _icon.DoubleClick += (_, _) => showMainWindow();
        _icon.BalloonTipClicked += (_, _) => _onNoticeClick?.Invoke();
        _icon.Visible = true;
    }

    public void Notify(string title, string text, Action? onClick = null)
    {
        _onNoticeClick = onClick;
        _icon.ShowBalloonTip(10_000, title, text, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
