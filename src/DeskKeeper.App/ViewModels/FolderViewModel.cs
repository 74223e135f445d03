using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>One watched folder and everything DeskKeeper knows about it.</summary>
public sealed class FolderViewModel : ObservableObject
{
    private readonly RulesViewModel _owner;

    /// <summary>The live collection of this folder's rules.</summary>
    public ObservableCollection<RuleViewModel> Rules { get; } = new();

    public FolderViewModel(FolderProfile model, RulesViewModel owner)
    {
        Model = model;
        _owner = owner;

        foreach (var rule in model.Rules)
        {
            Rules.Add(new RuleViewModel(rule, this));
        }

        AddRuleCommand = new RelayCommand(() => AddRule(new FileRule { Action = RuleAction.MoveTo }));
        AddInstructionCommand = new RelayCommand(AddInstruction, () => !string.IsNullOrWhiteSpace(InstructionText));

        MoveRuleUpCommand = new RelayCommand(p => MoveRule((RuleViewModel)p!, -1), p => p is RuleViewModel rule && Rules.IndexOf(rule) > 0);
        MoveRuleDownCommand = new RelayCommand(p => MoveRule((RuleViewModel)p!, +1), p => p is RuleViewModel rule && Rules.IndexOf(rule) < Rules.Count - 1);
        DeleteRuleCommand = new RelayCommand(p => DeleteRule((RuleViewModel)p!), p => p is RuleViewModel);
    }

    /// <summary>The underlying model.</summary>
    public FolderProfile Model { get; }

    public ICommand AddRuleCommand { get; }

    public ICommand AddInstructionCommand { get; }

    public ICommand MoveRuleUpCommand { get; }

    public ICommand MoveRuleDownCommand { get; }

    public ICommand DeleteRuleCommand { get; }

    private string _instructionText = "";

    /// <summary>The plain-words instruction being typed in this folder.</summary>
    public string InstructionText
    {
        get => _instructionText;
        set => SetProperty(ref _instructionText, value);
    }

    private string? _instructionMessage;

    /// <summary>What the parser said about the last instruction, and what was added.</summary>
    public string? InstructionMessage
    {
        get => _instructionMessage;
        private set
        {
            if (SetProperty(ref _instructionMessage, value))
            {
                OnPropertyChanged(nameof(HasInstructionMessage));
            }
        }
    }

    /// <summary>Whether there is something to say about an instruction.</summary>
    public bool HasInstructionMessage => !string.IsNullOrEmpty(InstructionMessage);

    private bool _instructionUnderstood;

    /// <summary>Whether the last instruction was understood; the message is good news when it was.</summary>
    public bool InstructionUnderstood
    {
        get => _instructionUnderstood;
        private set => SetProperty(ref _instructionUnderstood, value);
    }

    /// <summary>A worked example to show in the box while it is empty.</summary>
    public string InstructionPlaceholder => "For example: " + InstructionParser.Examples[0];

    /// <summary>Reads one instruction, adds the rule it describes at the bottom of this folder's list, and says what was added.</summary>
    private void AddInstruction()
    {
        var parsed = InstructionParser.Parse(InstructionText);
        InstructionUnderstood = parsed.Understood;
        InstructionMessage = parsed.Understood
            ? parsed.Message + " Added at the bottom of the list: check it, and change anything that isn't right."
            : parsed.Message;
        // A rule may come back even when the parse was not fully understood; the typed text is
        // cleared only when a rule is added, so a failed instruction stays in the box to be
        // edited.
        if (parsed.Rule is { } rule)
        {
            InstructionText = "";
            AddRule(rule);
        }
    }

    public bool GroupDocumentsByKind
    {
        get => Model.GroupDocumentsByKind;
        set => Update(() => Model.GroupDocumentsByKind = value);
    }

    public string Path => Model.Path;

    /// <summary>The row in the list: what this folder does, at a glance.</summary>
    public string Summary => Model.DescribeJobs();

    public string Name
    {
        get => Model.Name;
        // A blank name falls back to the folder's own name, for example "Downloads" for a path
        // ending in Downloads; anything else is trimmed.
        set => Update(() => Model.Name = string.IsNullOrWhiteSpace(value) ? System.IO.Path.GetFileName(Model.Path) : value.Trim());
    }

    public bool SortLooseFiles
    {
        get => Model.SortLooseFiles;
        set => Update(() => Model.SortLooseFiles = value);
    }

    public bool RemoveDuplicates
    {
        get => Model.RemoveDuplicates;
        set => Update(() => Model.RemoveDuplicates = value);
    }

    public bool RemoveOldInstallers
    {
        get => Model.RemoveOldInstallers;
        set => Update(() => Model.RemoveOldInstallers = value);
    }

    public int OldInstallerDays
    {
        get => Model.OldInstallerDays;
        // Kept between 1 and 3650 days, so a typed 0 becomes 1 and 5000 becomes 3650.
        set => Update(() => Model.OldInstallerDays = Math.Clamp(value, 1, 3650));
    }

    public bool RemoveEmptyFolders
    {
        get => Model.RemoveEmptyFolders;
        set => Update(() => Model.RemoveEmptyFolders = value);
    }

    /// <summary>The choices for how often a watched folder tidies itself.</summary>
    public static IReadOnlyList<Option<ScheduleFrequency>> FrequencyOptions { get; } =
    [
        new("Only when I click Clean now", ScheduleFrequency.Never),
        new("Every day", ScheduleFrequency.Daily),
        new("Every week on", ScheduleFrequency.Weekly),
    ];

    /// <summary>The days a weekly clean can happen on, in calendar order rather than Sunday-first.</summary>
    public static IReadOnlyList<Option<DayOfWeek>> DayOptions { get; } = new List<Option<DayOfWeek>>(Enumerable
        .Range(1, 7)
        .Select(i => (DayOfWeek)(i % 7))
        .Select(d => new Option<DayOfWeek>(d.ToString(), d)));

    /// <summary>The hours it can happen at, as a 24-hour clock time.</summary>
    public static IReadOnlyList<Option<int>> HourOptions { get; } = new List<Option<int>>(Enumerable
        .Range(0, 24)
        .Select(h => new Option<int>($"{h:00}:00", h)));

    public ScheduleFrequency ScheduleFrequency
    {
        get => Model.Schedule.Frequency;
        set => ChangeSchedule(s => s.Frequency = value);
    }

    public DayOfWeek ScheduleDay
    {
        get => Model.Schedule.Day;
        set => ChangeSchedule(s => s.Day = value);
    }

    public int ScheduleHour
    {
        get => Model.Schedule.Hour;
        set => ChangeSchedule(s => s.Hour = value);
    }

    /// <summary>What a scheduled clean may do on its own.</summary>
    public static IReadOnlyList<Option<ScheduleMode>> ModeOptions { get; } =
    [
        new("Get the preview ready and ask me first", ScheduleMode.Preview),
        new("Tidy automatically (I can undo it from History)", ScheduleMode.CommitAutomatically),
    ];

    public ScheduleMode ScheduleMode
    {
        get => Model.Schedule.Mode;
        set => ChangeSchedule(s => s.Mode = value);
    }

    /// <summary>True when there is a time for the next line to report.</summary>
    public bool IsScheduled => Model.Schedule.Frequency != ScheduleFrequency.Never;

    /// <summary>True for a weekly clean, which also says what day.</summary>
    public bool IsWeekly => Model.Schedule.Frequency == ScheduleFrequency.Weekly;

    /// <summary>When this folder will next clean itself, spelled out; empty when it never does.</summary>
    public string NextRunText
    {
        get
        {
            // NextRunLocal returns null when there is no next run, which leaves the line empty.
            var next = Model.Schedule.NextRunLocal(DateTime.UtcNow);
            return next is { } due ? $"Next time: {due:dddd d MMMM, HH:mm}" : "";
        }
    }

    /// <summary>Remembers that this folder's schedule just ran, so that it waits out the interval instead of running again on the next look.</summary>
    internal void MarkScheduledRun(DateTime utcNow) =>
        Update(() => Model.Schedule.LastRunUtc = utcNow);

    /// <summary>Changes a schedule setting, then asks again from now: the time it has been waiting for is the old setting's, not the new one's.</summary>
    private void ChangeSchedule(Action<FolderSchedule> change)
    {
        Update(() =>
        {
            change(Model.Schedule);
            // Restart runs after the change so that the wait is measured from the new setting;
            // without it a switch from weekly to daily could keep waiting for the old weekly time.
            Model.Schedule.Restart(DateTime.UtcNow);
        });
    }

    internal RulesViewModel Owner => _owner;

    /// <summary>Applies a change to one folder and refreshes everything that shows one.</summary>
    internal void Update(Action change)
    {
        change();

        OnPropertyChanged(string.Empty);
        _owner.Save();
    }

    /// <summary>Adds a rule at the bottom of the list.</summary>
    public void AddRule(FileRule rule)
    {
        // The model is changed before the view model is built and the save runs last, so the saved
        // profile always includes the new rule.
        Model.Rules.Add(rule);
        Rules.Add(new RuleViewModel(rule, this));
        Update(() => { });
    }

    /// <summary>Records that somebody has seen a folder-shape suggestion and asked it to stop.</summary>
    public void DismissSuggestion(string signature)
    {
        // Signatures compare without regard to case, so the same suggestion is stored once however
        // it was cased.
        if (!Model.DismissedSuggestions.Contains(signature, StringComparer.OrdinalIgnoreCase))
        {
            Update(() => Model.DismissedSuggestions.Add(signature));
        }
    }

    private void MoveRule(RuleViewModel rule, int offset)
    {
        var index = Rules.IndexOf(rule);
        var newIndex = index + offset;
        // Moves that would go past either end, or rules not in this folder, do nothing rather than
        // throw.
        if (index < 0 || newIndex < 0 || newIndex >= Rules.Count)
        {
            return;
        }

        // Rules and Model.Rules must stay in the same order, index for index, because MoveRule and
        // the move commands look positions up in Rules and apply them to Model.Rules.
        Rules.Move(index, newIndex);
        Model.Rules.RemoveAt(index);
        Model.Rules.Insert(newIndex, rule.Model);
        Update(() => { });
        // CanExecute for the up and down commands depends on position, which WPF does not see
        // change, so the buttons are asked to re-evaluate; otherwise the new top rule could still
        // offer Move up.
        CommandManager.InvalidateRequerySuggested();
    }

    private void DeleteRule(RuleViewModel rule)
    {
        // Removal goes by reference from both lists; the model list is changed first so the save
        // in Update sees the rule gone.
        Model.Rules.Remove(rule.Model);
        Rules.Remove(rule);
        Update(() => { });
    }
}
