using System.IO;
using System.Windows.Input;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>Which part of the Clean tab is showing.</summary>
public enum Screen { Idle, Busy, Preview, Result }

/// <summary>One row of the preview: an action with a tick.</summary>
public sealed class PreviewItemViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _isSelected = true;

    public PreviewItemViewModel(PlannedAction action, string group, string rootFolder, Action selectionChanged)
    {
        Action = action;
        Group = group;
        Name = Path.GetRelativePath(rootFolder, action.SourcePath);
        _selectionChanged = selectionChanged;
    }

    public PlannedAction Action { get; }
    public string Group { get; }

    /// <summary>The file or folder, relative to the cleaned folder.</summary>
    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (SetProperty(ref _isSelected, value)) _selectionChanged(); }
    }

    /// <summary>Changes the tick without telling the owner, which recounts once after a whole batch.</summary>
    public void SetSelectedSilently(bool selected)
    {
        _isSelected = selected;
        OnPropertyChanged(nameof(IsSelected));
    }
}

/// <summary>A learned suggestion, with its adopt and dismiss buttons.</summary>
public sealed class SuggestionViewModel
{
    public SuggestionViewModel(RuleSuggestion suggestion, string rootFolder, Action<SuggestionViewModel> accept, Action<SuggestionViewModel> dismiss)
    {
        Suggestion = suggestion;
        RootFolder = rootFolder;
        AcceptCommand = new RelayCommand(() => accept(this));
        DismissCommand = new RelayCommand(() => dismiss(this));
    }

    public RuleSuggestion Suggestion { get; }
    public string RootFolder { get; }
    public string Text => Suggestion.Text;
    public ICommand AcceptCommand { get; }
    public ICommand DismissCommand { get; }
}

/// <summary>One run in the History list.</summary>
public sealed class RunItemViewModel
{
    public RunItemViewModel(RunSummary run)
    {
        Run = run;
    }

    public RunSummary Run { get; }
    public bool CanUndo => !Run.IsUndone;
    public string Folder => Run.RootFolder;
    public string When => Run.StartedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm");

    public string TotalsText =>
        Format.DoneSummary(Run.MovedCount, Run.QuarantinedCount, Run.QuarantinedBytes, Run.FoldersRemovedCount).TrimEnd('.')
        + (Run.IsUndone ? " (undone)" : "");
}
