/*
 * Wraps one FileRule for editing. Each setter cleans up its input, writes it into the model,
 * announces that every property changed, and then hands an empty change to the folder's Update so
 * that the folder refreshes and its owner saves. Problem checks a move rule by resolving a sample
 * file inside the watched folder and passing the result to SafetyGuard. Browse gets a folder from
 * the owner's picker and stores it relative to the watched folder when it lies inside it.
 */
using System.IO;
using System.Windows.Input;
using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>One rule; every change to it also updates the folder above it.</summary>
public sealed class RuleViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the watched path, the owner's folder picker and the Update that saves.
    /// </summary>
    private readonly FolderViewModel _folder;

    public RuleViewModel(FileRule model, FolderViewModel folder)
    {
        Model = model;
        _folder = folder;
        BrowseCommand = new RelayCommand(Browse);
    }

    /// <summary>The file types offered, plus "any type" at the top.</summary>
    public static IReadOnlyList<Option<string?>> TypeOptions { get; } =
        new List<Option<string?>> { new("Any type", null) }
            .Concat(FileCategories.Names.Select(n => new Option<string?>(n, n)))
            .ToArray();

    /// <summary>The document kinds offered, plus "anything".</summary>
    public static IReadOnlyList<Option<string?>> KindOptions { get; } =
        new List<Option<string?>> { new("Anything", null) }
            .Concat(DocumentKinds.All.Select(k => new Option<string?>(k.WithArticle, k.Name)))
            .ToArray();

    public static IReadOnlyList<Option<RuleAction>> ActionOptions { get; } =
    [
        new("Move it to", RuleAction.MoveTo),
        new("Leave it alone", RuleAction.LeaveAlone),
        new("Move it to quarantine", RuleAction.MoveToQuarantine),
    ];

    /// <summary>The underlying model.</summary>
    public FileRule Model { get; }

    public ICommand BrowseCommand { get; }

    public bool Enabled
    {
        get => Model.Enabled;
        set => Update(() => Model.Enabled = value);
    }

    public string? FileType
    {
        get => Model.FileType;
        set => Update(() => Model.FileType = value);
    }

    public string? NameContains
    {
        get => Model.NameContains;
        // A blank or whitespace-only entry becomes null; anything else is trimmed.
        set => Update(() => Model.NameContains = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public string OlderThanDaysText
    {
        get => Model.OlderThanDays?.ToString() ?? "";
        // Text that is not a positive number clears the limit, so "abc", "0" and "" all become
        // null. "50000" is capped at 36500, and "30" stays 30.
        set => Update(() => Model.OlderThanDays =
            int.TryParse(value, out var days) && days > 0 ? Math.Min(days, 36500) : null);
    }

    public string? ContentKind
    {
        get => Model.ContentKind;
        set => Update(() => Model.ContentKind = value);
    }

    public RuleAction Action
    {
        get => Model.Action;
        set => Update(() => Model.Action = value);
    }

    public string? MoveTo
    {
        get => Model.MoveTo;
        set => Update(() => Model.MoveTo = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    public bool IsMoveTo => Action == RuleAction.MoveTo;

    /// <summary>What is wrong with this rule, if anything; safe to show as it is.</summary>
    public string? Problem
    {
        get
        {
            // Only an enabled rule that moves files needs a destination, so every other rule
            // reports no problem.
            if (!Enabled || Action != RuleAction.MoveTo)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(MoveTo))
            {
                return "Choose a folder to move matching files to.";
            }

            try
            {
                var folder = PathUtil.Normalize(_folder.Path);
                // FileInfo does not need the file to exist, so this path only gives ResolveFolder
                // a file to resolve against.
                var probe = new FileInfo(Path.Combine(folder, "example.pdf"));
                var destination = Model.ResolveFolder(folder, probe);
                return SafetyGuard.Default.CheckDestinationFolder(destination, folder);
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Path errors from normalizing or resolving become the shown message instead of
                // escaping the getter.
                return error.Message;
            }
        }
    }

    public bool HasProblem => Problem is not null;

    private void Browse()
    {
        // The picker starts in the watched folder only if that folder still exists; a null result
        // leaves MoveTo unchanged.
        var path = _folder.Owner.PickFolder(Directory.Exists(_folder.Path) ? _folder.Path : null);
        if (path is null)
        {
            return;
        }

        // For example, with watched C:\Desk, picking C:\Desk\Old stores "Old". Picking C:\Desk
        // itself fails the length test and is stored whole.
        var watched = PathUtil.Normalize(_folder.Path);
        var picked = PathUtil.Normalize(path);

        // Store it the way it was chosen only when that's somewhere else; a subfolder is kept relative so the
        // rule follows the folder if it is ever moved along with its parent.
        MoveTo = PathUtil.IsSameOrInside(picked, watched) && picked.Length > watched.Length
            ? Path.GetRelativePath(watched, picked)
            : picked;
    }

    private void Update(Action change)
    {
        change();

        // An empty name refreshes every binding, including derived ones such as IsMoveTo, Problem
        // and HasProblem.
        OnPropertyChanged(string.Empty);
        // The empty change still refreshes the folder's Summary and saves through the owner.
        _folder.Update(() => { });
    }
}
