using DeskKeeper.Core;
using Velopack;

namespace DeskKeeper.App.Services;

/// <summary>
/// Updates through Velopack. An installed copy checks and downloads in the background
/// when it starts; the update is applied on restart, or when the user exits.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateManager _manager = new(ProductInfo.UpdateUrl);
    private UpdateInfo? _ready;

    public UpdateService()
    {
        if (_manager.IsInstalled) _ = CheckAsync();
    }

    /// <summary>Raised with the version once an update is downloaded.</summary>
    public event Action<string>? UpdateReady;

    /// <summary>Checks for an update and downloads it; returns what to tell the user.</summary>
    public async Task<string> CheckAsync()
    {
        if (!_manager.IsInstalled) return "Updates work in an installed copy of Desk Keeper.";
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null) return $"Desk Keeper {_manager.CurrentVersion} is up to date.";
            await _manager.DownloadUpdatesAsync(update);
            _ready = update;
            var version = update.TargetFullRelease.Version.ToString();
            UpdateReady?.Invoke(version);
            return $"Version {version} is downloaded and installs when Desk Keeper restarts.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "Couldn't check for updates: " + ex.Message;
        }
    }

    public void RestartToUpdate()
    {
        if (_ready is not null) _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    public void InstallOnExitIfReady()
    {
        if (_ready is not null) _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: false);
    }
}
