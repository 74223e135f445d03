/*
 * Backs the overview page: a relay command adapter, a page model that gathers the past week's
 * activity and measures every configured folder, and a card model per folder that turns
 * measurements into display text. RefreshAsync loads stored runs off the UI thread, builds the
 * weekly report, rebuilds the folder cards from the main view model's rules, measures the folders
 * one after another and then lists each drive once. Each card gets its text only through Apply,
 * which the refresh calls after measuring that card's folder. The refresh and clean commands are
 * re-enabled through WPF's CommandManager requery, not by events raised here.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows.Input;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>
/// A small command implementation. ICommand.Execute hands the parameter in as
/// an object, so commands are declared to take an object.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Wraps the parameterless delegates so the parameter is ignored; a null predicate stays null,
    /// so CanExecute falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    /// <summary>
    /// Forwarding to RequerySuggested means WPF re-asks CanExecute whenever it requeries, which is
    /// how changes to IsRefreshing or IsBusy reach the bound buttons.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}

// ---------------------------------------------------------------------------
// Overview — the week at a glance and the state of each folder.
// ---------------------------------------------------------------------------

public sealed class OverviewViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private CancellationTokenSource? _refresh;
    private bool _isRefreshing;
    private ActivityReport? _week;
    private string _status = "";

    public OverviewViewModel(MainViewModel main)
    {
        _main = main;
        // The command stays disabled while a refresh is running.
        RefreshCommand = new RelayCommand(async () => await RefreshAsync(), () => !IsRefreshing);
    }

    public ObservableCollection<FolderOverviewViewModel> Folders { get; } = new();
    public ObservableCollection<DriveOverview> Drives { get; } = new();
    public ICommand RefreshCommand { get; }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => SetProperty(ref _isRefreshing, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string WeekHeadline => _week?.Headline ?? "";
    public string FilesSortedText => (_week?.FilesSorted ?? 0).ToString("N0");
    public string ClutterClearedText => Format.Size(_week?.QuarantinedBytes ?? 0);
    public string FoldersRemovedText => (_week?.FoldersRemoved ?? 0).ToString("N0");
    public string RecycledText => Format.Size(_week?.RecycledBytes ?? 0);

    public async Task RefreshAsync()
    {
        // A new refresh cancels the previous one, which then stops at its next token check and
        // ends in the OperationCanceledException handler.
        _refresh?.Cancel();
        var cancel = _refresh = new CancellationTokenSource();
        IsRefreshing = true;
        Status = "Checking your folders…";
        try
        {
            var now = DateTime.UtcNow;
            var runs = await Task.Run(() => _main.Store.LoadAll(), cancel.Token);
            // The report covers seven days back to one minute past now: at 12:00 UTC that is 12:00
            // a week ago to 12:01 today. Recycled entries are loaded from the same start.
            _week = await Task.Run(() => ActivityReport.Build(
                runs,
                new ActivityLog().LoadRecycled(now.AddDays(-7)),
                now.AddDays(-7),
                now.AddMinutes(1)), cancel.Token);
            // An empty property name tells bindings every property changed, so all five computed
            // tile texts update together.
            OnPropertyChanged(string.Empty); // refresh headline + activity tiles

            // The cards are rebuilt on every refresh and show "Checking…" until Apply reaches
            // them.
            Folders.Clear();
            foreach (var folder in _main.Rules.Folders)
                Folders.Add(new FolderOverviewViewModel(folder, _main));

            // Measure each configured folder, then list each drive once.
            var measured = new List<FolderStats>();
            // Folders are measured one at a time, and each card updates as soon as its own stats
            // return.
            foreach (var folder in Folders)
            {
                var stats = await Task.Run(() =>
                    FolderStats.Measure(folder.Path, runs, cancel.Token), cancel.Token);
                folder.Apply(stats);
                measured.Add(stats);
            }

            Drives.Clear();
            // Stats with a zero drive total are dropped, and grouping by drive name keeps the
            // first folder's figures, so two folders on the same drive give one entry.
            var drives = measured
                .Where(s => s.DriveTotalBytes > 0)
                .GroupBy(s => s.DriveName)
                .Select(g => g.First());
            foreach (var drive in drives)
                Drives.Add(new DriveOverview(drive.DriveName, drive.DriveFreeBytes, drive.DriveTotalBytes));

            Status = $"Updated at {DateTime.Now:HH:mm}";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = $"Couldn't check everything: {ex.Message}";
        }
        finally
        {
            // Only the newest refresh clears the flag; an older run that finishes after being
            // superseded leaves it set for the run still in progress.
            if (ReferenceEquals(_refresh, cancel))
                IsRefreshing = false;
        }
    }
}

/// <summary>
/// Card for one configured folder, with a fixed schedule line and texts filled in later by Apply.
/// </summary>
public sealed class FolderOverviewViewModel : ObservableObject
{
    private bool _needsAttention;
    private bool _isMeasured;
    private string _summary = "Checking…";
    private string _details = "";
    private string _lastCleaned = "";

    public FolderOverviewViewModel(
        FolderViewModel folder,
        MainViewModel main)
    {
        Name = folder.Name;
        Path = folder.Path;
        var schedule = folder.Model.Schedule;
        // When NextRunLocal gives no time, the card reads "Not scheduled".
        ScheduleText = schedule.NextRunLocal(DateTime.UtcNow) is { } next
            ? $"{schedule.Describe()} · next {next:ddd d MMM, HH:mm}"
            : "Not scheduled";

        // Cleaning is offered only while the main view model is not busy.
        CleanCommand = new RelayCommand(
            () => main.CleanFolder(Path),
            () => !main.IsBusy);
    }

    public string Name { get; }
    public string Path { get; }
    public string ScheduleText { get; }
    public ICommand CleanCommand { get; }

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public string Details
    {
        get => _details;
        private set => SetProperty(ref _details, value);
    }

    public string LastCleaned
    {
        get => _lastCleaned;
        private set => SetProperty(ref _lastCleaned, value);
    }

    public bool NeedsAttention
    {
        get => _needsAttention;
        private set => SetProperty(ref _needsAttention, value);
    }

    public bool IsMeasured
    {
        get => _isMeasured;
        private set => SetProperty(ref _isMeasured, value);
    }

    internal void Apply(FolderStats stats)
    {
        // A missing folder is not flagged for attention; it shows "Folder not found" and no
        // details.
        NeedsAttention = stats.Exists && stats.LooseFiles > 0;
        Summary = !stats.Exists
            ? "Folder not found"
            : stats.LooseFiles == 0
                ? "Tidy: no loose files"
                : $"{Format.Count(stats.LooseFiles, "loose file")} " +
                  $"({Format.Size(stats.LooseBytes)}) waiting to be tidied";
        // Gives text such as "1,234 files · size", with the quarantine size added only when
        // quarantine holds at least one file.
        var details = $"{stats.FileCount:N0} files · {Format.Size(stats.TotalBytes)}";
        if (stats.QuarantineFiles > 0)
            details += $" · {Format.Size(stats.QuarantineBytes)} in quarantine";
        Details = stats.Exists ? details : "";
        LastCleaned = stats.LastCleanedUtc is { } last
            ? $"Last tidied {Format.Ago(last)}"
            : "Not tidied yet";
        // Set last, once every text has been filled in.
        IsMeasured = true;
    }
}
