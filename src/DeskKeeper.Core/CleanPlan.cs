namespace DeskKeeper.Core;

/// <summary>What DeskKeeper will do to one folder when asked to clean it.</summary>
/// <remarks>
/// Actions are stored as lightweight entries (reason, kind, source, destination) in a flat list.
/// </remarks>
public sealed class CleanPlan
{
    public required string RootFolder { get; init; }
    public required IReadOnlyList<PlannedAction> Actions { get; init; }
    public required IReadOnlyList<SkippedFile> Skipped { get; init; }

    /// <summary>The actions that move a file.</summary>
    public IEnumerable<PlannedAction> Moves => Actions.Where(a => a.Kind == ActionKind.Move);

    /// <summary>The group an action belongs to in the preview: its own <see cref="ActionReason"/> label followed by where it is going.</summary>
    public string GroupLabel(PlannedAction action)
    {
        // Which plan slice this action came from. Actions sharing a label are shown together, so
        // destinations inside the cleaned folder group by their relative path.
        return action.Reason switch
        {
            ActionReason.Rule when action.Kind != ActionKind.Move => "Your rules → quarantine",
            ActionReason.Rule => $"Your rules → {RelativeDestinationFolder(action)}",
            ActionReason.Sort => RelativeDestinationFolder(action),
            ActionReason.Duplicate => "Extra copies of duplicates → quarantine",
            ActionReason.OldInstaller => "Old installers → quarantine",
            _ => "Empty folders → removed",
        };
    }

    /// <summary>The destination folder, shown relative to the cleaned folder when inside it.</summary>
    public string RelativeDestinationFolder(PlannedAction action)
    {
        // A removal has no destination, so the source's own folder is used instead.
        var folder = Path.GetDirectoryName(action.DestinationPath ?? action.SourcePath)!;
        // Destinations outside the cleaned folder, such as quarantine, are shown as full paths.
        return PathUtil.IsSameOrInside(folder, RootFolder) ? Path.GetRelativePath(RootFolder, folder) : folder;
    }

    /// <summary>One <see cref="DuplicateKeeper"/> per surviving copy.</summary>
    public IReadOnlyDictionary<string, DuplicateKeeper> DuplicateKeepers { get; init; } = new Dictionary<string, DuplicateKeeper>();
}
