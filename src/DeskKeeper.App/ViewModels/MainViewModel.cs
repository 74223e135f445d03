/*
 * Drives a folder-cleaning window through four screens (Idle, Busy, Preview and Result), all held
 * in one CurrentScreen field whose setter re-raises the IsIdle, IsBusy, IsPreview and IsResult
 * flags and asks WPF to re-check command availability. Clean now reads the chosen folder on a
 * background task to build a CleanPlan, plus rule suggestions on Pro. ShowPreview turns that plan
 * into sorted, grouped rows the user can tick. Apply runs only the ticked actions through
 * PlanExecutor and keeps the run id, which Undo later hands to UndoService. _plan is set only by
 * ShowPreview and is cleared by apply, undo and BackToIdle, so ApplyAsync has nothing to act on
 * once the preview is gone.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DeskKeeper.App.Services;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Receives the current folder, or null when that folder doesn't exist, and returns the chosen
    /// path or null when nothing was chosen. A null return leaves FolderPath unchanged.
    /// </summary>
    private readonly Func<string?, string?> _pickFolder;
    /// <summary>
    /// Shows a message and returns true to go ahead; UndoFromHistoryAsync only undoes when this
    /// returns true.
    /// </summary>
    private readonly Func<string, bool> _confirm;

    /// <summary>
    /// Only changed through CurrentScreen, so the Is* flags and command states always follow it.
    /// </summary>
    private Screen _screen;
    private string? _errorMessage;
    private int _selectedTabIndex;
    private double _busyProgress;
    private bool _busyIndeterminate;
    private int _selectedCount;
    private bool _resultIsGood;
    /// <summary>
    /// Holds the run id after an apply that changed at least one item, or after an undo that left
    /// problems to retry; otherwise null. UndoResultCommand and CanUndoResult both depend on it.
    /// </summary>
    private string? _undoableRunId;
    private string? _suggestionMessage;
    /// <summary>
    /// Only a starting value; the constructor replaces it with the first saved folder when one
    /// exists.
    /// </summary>
    private string _folderPath = DeskKeeperPaths.Downloads;
    private string _previewSummary = "";
    private string _selectedSummary = "";
    private string _resultTitle = "";
    private string _resultDetail = "";
    private IReadOnlyList<SkippedFile> _resultProblems = [];

    /// <summary>
    /// These three are used from background tasks during cleaning, undo and retention, and are also
    /// exposed internally through Store and Content.
    /// </summary>
    private readonly RunStore _store = new();
    private readonly LearningService _learning = new();
    private readonly ContentInspector _content = new();

    // What the last preview was made from; cleared when Apply or Cancel happens
    private CleanPlan? _plan;

    public UpdateService Updates { get; } = new();

    public ObservableCollection<SuggestionViewModel> Suggestions { get; } = [];

    /// <summary>Tab indices, so the code can say <see cref="SettingsTab"/> instead of a bare number.</summary>
    public const int OverviewTab = 0, CleanTab = 1, RulesTab = 2, HistoryTab = 3, SettingsTab = 4;

    /// <summary>
    /// Wires every command and sub-view model, then loads history and starts the startup refreshes.
    /// </summary>
    public MainViewModel(Func<string?, string?> pickFolder, Func<string, bool> confirm)
    {
        _pickFolder = pickFolder;
        _confirm = confirm;

        Rules = new RulesViewModel(new SettingsStore(), pickFolder, confirm);
        // Saved folder settings feed the clean tab's description text, so any rules change must
        // refresh it.
        Rules.Changed += () =>
        {
            OnPropertyChanged(nameof(FolderSettingsText));
            OnPropertyChanged(nameof(HasSavedSettings));
        };
        // Starts on the first saved folder so the clean box matches the Rules tab, and falls back
        // to Downloads when none are saved.
        _folderPath = Rules.Folders.FirstOrDefault()?.Path ?? DeskKeeperPaths.Downloads;

        // Most CanExecute checks depend on the current screen; the CurrentScreen setter calls
        // InvalidateRequerySuggested so buttons re-enable when it changes.
        BrowseCommand = new RelayCommand(Browse, () => !IsBusy);
        PickSavedFolderCommand = new RelayCommand(p => FolderPath = ((FolderViewModel)p!).Path, _ => !IsBusy);
        CleanNowCommand = new RelayCommand(async () => await CleanNowAsync(), () => !IsBusy);
        // Apply needs both a visible preview and at least one ticked row.
        ApplyCommand = new RelayCommand(async () => await ApplyAsync(), () => IsPreview && SelectedCount > 0);
        CancelPreviewCommand = new RelayCommand(BackToIdle, () => IsPreview);
        SelectAllCommand = new RelayCommand(() => SelectAll(true));
        SelectNoneCommand = new RelayCommand(() => SelectAll(false));
        // The null-forgiving use of _undoableRunId relies on this command's CanExecute, which
        // rejects a null id.
        UndoResultCommand = new RelayCommand(async () => await UndoAsync(_undoableRunId!), () => !IsBusy && _undoableRunId is not null);
        UndoRunCommand = new RelayCommand(async p => await UndoFromHistoryAsync((RunItemViewModel)p!), p => !IsBusy && p is RunItemViewModel { CanUndo: true });
        // A string parameter opens that folder; any other parameter, including null, opens the
        // clean box's folder.
        OpenFolderCommand = new RelayCommand(p => OpenInExplorer(p as string ?? FolderPath));
        DoneCommand = new RelayCommand(BackToIdle);
        RefreshHistoryCommand = new RelayCommand(LoadHistory);
        EditFolderSettingsCommand = new RelayCommand(EditFolderSettings);

        License = LicenseService.CreateDefault();
        // Edition changes alter IsPro and IsFree and the Free-plan wording of FolderSettingsText.
        License.Changed += _ =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(IsFree));
            OnPropertyChanged(nameof(FolderSettingsText));
        };
        GetProCommand = new RelayCommand(() =>
        {
            SelectedTabIndex = SettingsTab;
            SettingsViewModel.OpenWebsite(ProductInfo.BuyUrl);
        });

        // Overview receives this instance so its per-folder buttons can call CleanFolder and read
        // Store and Content.
        Overview = new OverviewViewModel(this);
        Settings = new SettingsViewModel(Rules, License, Updates, confirm);

        // A constructor cannot await, so the three async refreshes are started and left running;
        // their results reach the UI through property changes.
        LoadHistory();
        _ = SendExpiredQuarantineToRecycleBinAsync();
        _ = Overview.RefreshAsync();
        _ = License.RefreshIfDueAsync();
    }

    public LicenseService License { get; }

    public ICommand GetProCommand { get; }

    /// <summary>
    /// Re-read on every access, so the License.Changed handler only needs to raise the change
    /// notifications.
    /// </summary>
    public bool IsPro => License.State.Edition == Edition.Pro;

    public bool IsFree => !IsPro;

    public RulesViewModel Rules { get; }

    public OverviewViewModel Overview { get; }

    public SettingsViewModel Settings { get; }

    internal RunStore Store => _store;

    internal ContentInspector Content => _content;

    /// <summary>Called from the overview's per-folder button: fills the clean box, switches tabs, and runs a full clean.</summary>
    public void CleanFolder(string path)
    {
        // Execute below bypasses CanExecute, so this check does the job of CleanNowCommand's
        // !IsBusy condition.
        if (IsBusy)
        {
            return;
        }
        FolderPath = path;
        SelectedTabIndex = CleanTab;
        CleanNowCommand.Execute(null);
    }

    /// <summary>After a scheduled or monitored clean, just refresh history and Overview without changing screens.</summary>
    internal void RefreshAfterBackgroundRun()
    {
        LoadHistory();
        _ = Overview.RefreshAsync();
    }

    public ICommand BrowseCommand { get; }

    public ICommand PickSavedFolderCommand { get; }

    public ICommand CleanNowCommand { get; }

    public ICommand ApplyCommand { get; }

    public ICommand CancelPreviewCommand { get; }

    public ICommand SelectAllCommand { get; }

    public ICommand SelectNoneCommand { get; }

    public ICommand UndoResultCommand { get; }

    public ICommand UndoRunCommand { get; }

    public ICommand OpenFolderCommand { get; }

    public ICommand DoneCommand { get; }

    public ICommand RefreshHistoryCommand { get; }

    public ICommand EditFolderSettingsCommand { get; }

    public int SelectedTabIndex { get => _selectedTabIndex; set => SetProperty(ref _selectedTabIndex, value); }

    public string FolderPath
    {
        get => _folderPath;
        set
        {
            // SetProperty returns false when the path didn't change, and then no dependent text is
            // refreshed.
            if (!SetProperty(ref _folderPath, value)) return;
            ErrorMessage = null;
            OnPropertyChanged(nameof(FolderSettingsText));
            OnPropertyChanged(nameof(HasSavedSettings));
            // A new path makes the shown preview stale, because the plan was built for the old
            // folder.
            if (IsPreview) BackToIdle();
        }
    }

    public bool HasSavedSettings => Rules.Settings.FindFolder(FolderPath) is not null;

    public string FolderSettingsText
    {
        get
        {
            // FolderNotIncluded returns a message when Free doesn't cover the folder and null when
            // it does; the null case falls back to the general Free-plan text.
            if (IsFree)
            {
                return Features.FolderNotIncluded(Edition.Free, FolderPath, DeskKeeperPaths.Downloads)
                    ?? "Free plan: files are sorted by type and month. Pro adds rules, cleaning and recognizing documents.";
            }
            var profile = Rules.Settings.FindFolder(FolderPath);
            return profile is null
                ? "No saved settings for this folder, so files will only be sorted by type and month."
                : $"Settings for {profile.Name}: {profile.DescribeJobs()}";
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from ErrorMessage, so it is only re-raised when the message actually
        // changes.
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private Screen CurrentScreen
    {
        get => _screen;
        set
        {
            if (!SetProperty(ref _screen, value)) return;
            OnPropertyChanged(nameof(IsIdle));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsPreview));
            OnPropertyChanged(nameof(IsResult));
            // Forces WPF to re-check CanExecute on all commands, since their conditions depend on
            // the screen.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsIdle => CurrentScreen == Screen.Idle;
    public bool IsBusy => CurrentScreen == Screen.Busy;
    public bool IsPreview => CurrentScreen == Screen.Preview;
    public bool IsResult => CurrentScreen == Screen.Result;

    /// <summary>
    /// Uses the field keyword for its backing store, unlike the explicit fields used elsewhere.
    /// </summary>
    public string BusyText { get; private set => SetProperty(ref field, value); } = "";

    public double BusyProgress { get => _busyProgress; private set => SetProperty(ref _busyProgress, value); }

    /// <summary>The scan and undo screens don't know their total until they start, so a bar would jump from 0 to 100.</summary>
    public bool BusyIndeterminate { get => _busyIndeterminate; private set => SetProperty(ref _busyIndeterminate, value); }

    public ICollectionView? PreviewView { get => field; private set => SetProperty(ref field, value); }

    public string PreviewSummary { get => _previewSummary; private set => SetProperty(ref _previewSummary, value); }

    private List<PreviewItemViewModel> _previewItems = [];

    /// <summary>
    /// Read from the list built by ShowPreview, so ShowPreview raises this after each new plan.
    /// </summary>
    public bool HasActions => _previewItems.Count > 0;

    public bool HasSuggestions => Suggestions.Count > 0;

    /// <summary>A note about adopting a suggestion — the "success" only appears after the next clean, not here.</summary>
    public string? SuggestionMessage
    {
        get => _suggestionMessage;
        private set { if (SetProperty(ref _suggestionMessage, value)) OnPropertyChanged(nameof(HasSuggestionMessage)); }
    }

    public bool HasSuggestionMessage => !string.IsNullOrEmpty(SuggestionMessage);

    /// <summary>Warns when files will be quarantined as well as moved — so confirming is never a surprise.</summary>
    public bool PreviewHasQuarantine => _previewItems.Any(i => i.Action.Kind == ActionKind.Quarantine);

    private IReadOnlyList<SkippedFile> _skipped = [];

    public IReadOnlyList<SkippedFile> Skipped
    {
        get => _skipped;
        private set
        {
            // The dependent counts are raised even when SetProperty reports no change.
            SetProperty(ref _skipped, value);
            OnPropertyChanged(nameof(HasSkipped));
            OnPropertyChanged(nameof(SkippedHeader));
        }
    }

    public bool HasSkipped => Skipped.Count > 0;
    public string SkippedHeader => $"Left alone ({Skipped.Count}) — Desk Keeper won't touch these";

    public int SelectedCount { get => _selectedCount; private set { if (SetProperty(ref _selectedCount, value)) OnPropertyChanged(nameof(ApplyText)); } }

    public string SelectedSummary { get => _selectedSummary; private set => SetProperty(ref _selectedSummary, value); }

    /// <summary>
    /// With 12 rows and 5 ticked this reads "Do 5 of 12"; with all 12 ticked it reads "Do it". An
    /// empty preview also shows "Do it", but ApplyCommand stays disabled because SelectedCount is
    /// 0.
    /// </summary>
    public string ApplyText => SelectedCount == _previewItems.Count
        ? "Do it"
        : $"Do {SelectedCount} of {_previewItems.Count}";

    public string ResultTitle { get => _resultTitle; private set => SetProperty(ref _resultTitle, value); }

    public string ResultDetail { get => _resultDetail; private set => SetProperty(ref _resultDetail, value); }

    public bool ResultIsGood { get => _resultIsGood; private set => SetProperty(ref _resultIsGood, value); }

    public IReadOnlyList<SkippedFile> ResultProblems
    {
        get => _resultProblems;
        private set
        {
            SetProperty(ref _resultProblems, value);
            OnPropertyChanged(nameof(HasResultProblems));
            OnPropertyChanged(nameof(ResultProblemsHeader));
        }
    }

    public bool HasResultProblems => ResultProblems.Count > 0;
    public string ResultProblemsHeader => $"Needs attention ({ResultProblems.Count})";

    /// <summary>True after a run that changed something, or after an undo that left problems to retry.</summary>
    public bool CanUndoResult => _undoableRunId is not null;

    public ObservableCollection<RunItemViewModel> Runs { get; } = [];

    public bool HasRuns => Runs.Count > 0;

    public string? RetentionMessage { get => _retentionMessage; private set { if (SetProperty(ref _retentionMessage, value)) OnPropertyChanged(nameof(HasRetentionMessage)); } }

    public bool HasRetentionMessage => !string.IsNullOrEmpty(RetentionMessage);

    private string? _retentionMessage;

    private void Browse()
    {
        // Starts the picker at the current folder only if that folder still exists.
        var chosen = _pickFolder(Directory.Exists(FolderPath) ? FolderPath : null);
        if (chosen is not null) FolderPath = chosen;
    }

    private void EditFolderSettings()
    {
        // Adds the folder (with cleanup jobs on) only when it has no saved settings yet. When
        // AddFolder returns null, its message is shown and the tab doesn't change. Whitespace and
        // surrounding quotes are stripped, so a pasted " "C:\Temp" " becomes C:\Temp.
        if (Rules.Find(FolderPath) is null && Rules.AddFolder(FolderPath.Trim().Trim('"'), withCleanup: true) is null)
        {
            ErrorMessage = Rules.Message;
            return;
        }
        Rules.SelectedFolder = Rules.Find(FolderPath);
        OnPropertyChanged(nameof(HasSavedSettings));
        SelectedTabIndex = RulesTab;
    }

    private async Task CleanNowAsync()
    {
        // Pasted paths often carry spaces or surrounding quotes; the trimmed value is what gets
        // planned, not FolderPath itself.
        var folder = FolderPath.Trim().Trim('"');
        var edition = License.State.Edition;
        ErrorMessage = null;
        SelectedTabIndex = CleanTab;

        // Another chance to catch this: the clean box accepts any folder, but Free only covers the Downloads folder it comes configured for.
        if (Features.FolderNotIncluded(edition, folder, DeskKeeperPaths.Downloads) is not null)
        {
            ShowError("This folder needs Desk Keeper Pro. Click \"Get Pro\" at the top to upgrade, or choose your Downloads folder.");
            return;
        }

        // A folder with no saved settings gets a sort-only profile, which ForEdition then limits
        // to what the current edition allows.
        var savedProfile = Rules.Settings.FindFolder(folder) ?? FolderProfile.SortOnly(folder);
        var profile = Features.ForEdition(savedProfile, edition);
        ShowBusy("Looking at your files…", indeterminate: true);
        // A Progress created here posts its callbacks back to the UI thread, so BusyText is
        // updated there even though the planner reports from the background task.
        var progress = new Progress<string>(text => BusyText = text);

        try
        {
            // Observing (Pro only) and planning both read every file in the folder, so they share one background step.
            var (plan, suggestions) = await Task.Run(() =>
            {
                // Suggestions are only gathered on Pro and only when the root-folder check finds
                // no objection; otherwise the list is empty.
                var suggested = SafetyGuard.Default.CheckRootFolder(folder) is null && edition == Edition.Pro
                    ? _learning.ObserveAndSuggest(folder, profile, _store, _content)
                    : [];
                return (new CleanPlanner(content: _content).CreatePlan(folder, profile, progress), suggested);
            });

            // After the await this runs back on the UI thread, where the bound collection may be
            // changed.
            Suggestions.Clear();
            foreach (var suggestion in suggestions)
            {
                Suggestions.Add(new SuggestionViewModel(suggestion, plan.RootFolder, AcceptSuggestion, DismissSuggestion));
            }
            SuggestionMessage = null;
            OnPropertyChanged(nameof(HasSuggestions));

            ShowPreview(plan);
        }
        catch (FolderNotAllowedException ex)
        {
            // The exception's own message is shown as is, and the screen returns to Idle.
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Couldn't read this folder: " + ex.Message);
        }
    }

    private void ShowPreview(CleanPlan plan)
    {
        _plan = plan;
        // Rows are ordered by reason, then group, then name, with groups and names compared
        // case-insensitively.
        _previewItems = plan.Actions
            .Select(a => new PreviewItemViewModel(a, plan.GroupLabel(a), plan.RootFolder, UpdateSelection))
            .OrderBy(i => i.Action.Reason)
            .ThenBy(i => i.Group, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Groups appear in this order because _previewItems is already sorted and a ListCollectionView never reorders on its own.
        var view = new ListCollectionView(_previewItems);
        // Grouping by Group produces the section headers; the sort above decides their order.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PreviewItemViewModel.Group)));
        PreviewView = view;

        Skipped = plan.Skipped;
        OnPropertyChanged(nameof(HasActions));
        OnPropertyChanged(nameof(PreviewHasQuarantine));

        // An empty plan still goes to the Preview screen, with a message instead of rows.
        PreviewSummary = plan.Actions.Count == 0
            ? "Nothing to do — this folder is already tidy."
            : Format.PlanSummary(plan.Actions) +
              " Untick anything you want to leave as it is. Nothing changes until you click Do it.";

        // Fills in SelectedCount and the summary before the screen switch, so the Apply button
        // starts in the right state.
        UpdateSelection();
        CurrentScreen = Screen.Preview;
    }

    private void AcceptSuggestion(SuggestionViewModel suggestion)
    {
        // Adopting a suggestion for a folder with no saved settings creates those settings first,
        // without switching on the cleanup jobs.
        var profile = Rules.Find(suggestion.RootFolder) ?? Rules.AddFolder(suggestion.RootFolder, withCleanup: false);
        // A null profile means AddFolder refused the folder; its reason is shown next to the
        // suggestions.
        if (profile is null)
        {
            SuggestionMessage = Rules.Message;
            return;
        }

        // The rule is only stored here and takes effect on the next clean; the current preview
        // isn't rebuilt.
        profile.AddRule(suggestion.Suggestion.Rule);
        Suggestions.Remove(suggestion);
        OnPropertyChanged(nameof(HasSuggestions));
        SuggestionMessage = $"Rule added to {profile.Name}. Click Clean now again to use it, or change it on the Rules tab.";
    }

    private void DismissSuggestion(SuggestionViewModel suggestion)
    {
        // A dismissal is only remembered for folders with saved settings; otherwise the suggestion
        // just leaves this list.
        Rules.Find(suggestion.RootFolder)?.DismissSuggestion(suggestion.Suggestion.Signature);
        Suggestions.Remove(suggestion);
        OnPropertyChanged(nameof(HasSuggestions));
    }

    private async Task ApplyAsync()
    {
        // Returns quietly when no preview plan is held, for example after it was cleared.
        if (_plan is not { } plan) return;

        // Takes a snapshot of the ticked actions on the UI thread before the background task
        // starts.
        var approved = _previewItems.Where(i => i.IsSelected).Select(i => i.Action).ToList();
        ShowBusy("Tidying up…", indeterminate: false);
        // For 3 of 12 done the bar is at 0.25; a total of 0 shows a full bar instead of dividing
        // by zero.
        var progress = new Progress<RunProgress>(p => BusyProgress = p.Total == 0 ? 1 : (double)p.Done / p.Total);

        try
        {
            var result = await Task.Run(() => new PlanExecutor(_store).Execute(plan, approved, progress));

            // Undo is offered only when something was changed; a run where nothing happened has
            // nothing to put back.
            _undoableRunId = result.DoneCount > 0 ? result.RunId : null;
            // Counts as good only when at least one item was done and none were left undone.
            ResultIsGood = result.DoneCount > 0 && result.NotDone.Count == 0;
            ResultTitle = result.DoneCount > 0 ? "Done" : "Nothing was changed";
            ResultDetail = result.DoneCount == 0
                ? "See below for why."
                : Format.DoneSummary(result.MovedCount, result.QuarantinedCount, result.QuarantinedBytes, result.FoldersRemovedCount)
                  + (result.QuarantinedCount > 0 ? " Quarantined files go to the Recycle Bin after 30 days." : "")
                  + " Changed your mind? Click Undo, or use History any time in the next 30 days.";
            ResultProblems = result.NotDone;
            ShowResult();
        }
        catch (FolderNotAllowedException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Stopped because of an error: " + ex.Message + " Anything already done can be undone from History.");
        }
        finally
        {
            // Always drops the plan, so the same preview can't be applied twice, even after an
            // error part-way through.
            _plan = null;
            RefreshAfterBackgroundRun();
        }
    }

    private async Task UndoFromHistoryAsync(RunItemViewModel item)
    {
        var message = $"Undo the clean of {item.Folder} from {item.When}?\n\n{item.TotalsText}. Everything is put back where it was.";
        // Nothing happens when the user declines.
        if (_confirm(message)) await UndoAsync(item.Run.Id);
    }

    private async Task UndoAsync(string runId)
    {
        // Clears any held preview, since undoing changes the files the plan was built from.
        _plan = null;
        ErrorMessage = null;
        SelectedTabIndex = CleanTab;
        ShowBusy("Putting things back…", indeterminate: true);
        try
        {
            var undo = await Task.Run(() => new UndoService(_store).Undo(runId));
            // Keeps the run id while problems remain, so the Undo button can retry the same run.
            _undoableRunId = undo.Problems.Count > 0 ? runId : null;
            ResultIsGood = undo.Problems.Count == 0;
            ResultTitle = undo.NothingToUndo ? "Already undone" : $"Put back {Format.Count(undo.RestoredCount, "item")}";
            ResultDetail = undo.Problems.Count > 0
                ? "Some things couldn't be put back. Fix what's listed below (for example, close the file), then click Undo again."
                : undo.RenamedCount > 0
                    ? $"{Format.Count(undo.RenamedCount, "file")} got a numbered name, because a new file already uses the original name."
                    : "Everything is back where it was.";
            // Each problem names where the file is now when that is known, otherwise where it came
            // from; a missing reason becomes empty text.
            ResultProblems = undo.Problems.Select(p => new SkippedFile(p.Destination ?? p.Source, p.Problem ?? "")).ToList();
            ShowResult();
        }
        catch (ArgumentException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Couldn't undo: " + ex.Message);
        }
        finally
        {
            RefreshAfterBackgroundRun();
        }
    }

    /// <summary>
    /// Quarantined files that have passed the retention period are moved into the Recycle Bin,
    /// which Windows then empties on its own schedule.
    /// </summary>
    internal async Task SendExpiredQuarantineToRecycleBinAsync()
    {
        try
        {
            var recycle = await Task.Run(() =>
            {
                // Expiry is judged against the current UTC time, and the recycled files are logged
                // together with that time.
                var result = new RetentionService(_store, new WindowsRecycleBin()).ProcessExpired(DateTime.UtcNow);
                new ActivityLog().RecordRecycled(result, DateTime.UtcNow);
                return result;
            });
            // The notice only appears when at least one file was actually recycled.
            if (recycle.RecycledFiles > 0)
                RetentionMessage =
                    $"{Format.Count(recycle.RecycledFiles, "file")} ({Format.Size(recycle.RecycledBytes)}) had been in quarantine for 30 days and were moved to the Recycle Bin.";
            // History only needs reloading when whole runs were removed from the store.
            if (recycle.RunsRemoved > 0)
                RefreshAfterBackgroundRun();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Harmless: the files are still in quarantine and this is simply tried again the next time the app opens.
        }
    }

    private void SelectAll(bool selected)
    {
        // Changing IsSelected one item at a time would recompute the summary once per row; this way it's once overall.
        foreach (var item in _previewItems) item.SetSelectedSilently(selected);
        // Recomputes the count and summary once, after all rows have changed.
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // The selection is counted straight from the rows, so it holds whether rows were ticked
        // one by one or all at once.
        var selected = _previewItems.Where(i => i.IsSelected).Select(i => i.Action).ToList();
        SelectedCount = selected.Count;
        SelectedSummary = selected.Count == 0 ? "Nothing selected." : Format.PlanSummary(selected);
        // Raised even when SelectedCount didn't change, because the row total used by ApplyText
        // can differ after a new preview.
        OnPropertyChanged(nameof(ApplyText));
    }

    private void LoadHistory()
    {
        // When the store can't be read, the list is left empty and no error is shown.
        Runs.Clear();
        try
        {
            foreach (var run in _store.LoadAll()) Runs.Add(new RunItemViewModel(run));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        OnPropertyChanged(nameof(HasRuns));
    }

    private void ShowBusy(string text, bool indeterminate)
    {
        BusyText = text;
        BusyIndeterminate = indeterminate;
        // Every busy screen starts its bar at zero, including indeterminate ones.
        BusyProgress = 0;
        CurrentScreen = Screen.Busy;
    }

    private void ShowResult()
    {
        // Re-raised here because _undoableRunId is a plain field with no change notification of
        // its own.
        OnPropertyChanged(nameof(CanUndoResult));
        CurrentScreen = Screen.Result;
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        // Errors are shown on the Idle screen, where the folder can be changed and the clean tried
        // again.
        CurrentScreen = Screen.Idle;
    }

    private void BackToIdle()
    {
        _plan = null;
        // Leaving the result screen drops the undo offer there; History still lists the run.
        _undoableRunId = null;
        OnPropertyChanged(nameof(CanUndoResult));
        CurrentScreen = Screen.Idle;
    }

    private static void OpenInExplorer(string folder)
    {
        // Folders that no longer exist are ignored; quoting the path keeps folders with spaces in
        // one argument.
        if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }
}
