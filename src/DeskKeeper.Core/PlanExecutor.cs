namespace DeskKeeper.Core;

/// <summary>How far a run has got.</summary>
public sealed record RunProgress(int Done, int Total);

/// <summary>What a run did, and what it left with why.</summary>
public sealed record ExecutionResult(
    string RunId, int DoneCount, IReadOnlyList<SkippedFile> NotDone,
    int MovedCount, int QuarantinedCount, long QuarantinedBytes, int FoldersRemovedCount);

/// <summary>
/// Carries out the ticked actions of a plan. Each one is recorded as it is done,
/// so whatever happens part way through, what was done can be undone from History.
/// </summary>
public sealed class PlanExecutor
{
    private readonly RunStore _store;

    public PlanExecutor(RunStore store)
    {
        _store = store;
    }

    public ExecutionResult Execute(CleanPlan plan, IReadOnlyCollection<PlannedAction> approved, IProgress<RunProgress>? progress = null)
    {
        if (SafetyGuard.Default.CheckRootFolder(plan.RootFolder) is { } blocked) throw new FolderNotAllowedException(blocked);

        var run = new RunSummary
        {
            Id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}",
            RootFolder = plan.RootFolder,
            StartedUtc = DateTime.UtcNow,
        };
        var chosen = new HashSet<PlannedAction>(approved);
        var actions = plan.Actions.Where(chosen.Contains).ToList();
        var notDone = new List<SkippedFile>();
        var quarantine = Path.Combine(Quarantine.FolderFor(plan.RootFolder), run.Id);
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            var done = false;
            try
            {
                if (action.DuplicateGroup is { } group && KeeperGone(plan.DuplicateKeepers[group], run))
                    notDone.Add(new SkippedFile(action.SourcePath, "The copy that was to be kept has gone or changed"));
                else if (Do(action, plan.RootFolder, quarantine, out var destination) is { } problem) notDone.Add(new SkippedFile(action.SourcePath, problem));
                else
                {
                    run.Entries.Add(new RunEntry { Kind = action.Kind, Source = action.SourcePath, Destination = destination, SizeBytes = action.SizeBytes });
                    done = true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                notDone.Add(new SkippedFile(action.SourcePath, ex.Message));
            }
            // Saved after every step, so History can put back whatever was done if the run stops here.
            if (done) _store.Save(run);
            progress?.Report(new RunProgress(i + 1, actions.Count));
        }

        return new ExecutionResult(run.Id, run.DoneCount, notDone,
            run.MovedCount, run.QuarantinedCount, run.QuarantinedBytes, run.FoldersRemovedCount);
    }

    /// <summary>
    /// Whether the copy a duplicate set keeps is no longer as the preview saw it. Rule moves run
    /// before the extra copies (sorting runs after them), so a keeper this run moved is looked for where it went.
    /// </summary>
    private static bool KeeperGone(DuplicateKeeper keeper, RunSummary run)
    {
        var moved = run.Entries.LastOrDefault(e => e.Source.Equals(keeper.Path, StringComparison.OrdinalIgnoreCase));
        var file = new FileInfo(moved?.Destination ?? keeper.Path);
        return !file.Exists || file.Length != keeper.Length || file.LastWriteTimeUtc != keeper.LastWriteTimeUtc;
    }

    /// <summary>Does one action; returns why it was not done, or null.</summary>
    private static string? Do(PlannedAction action, string root, string quarantine, out string? destination)
    {
        destination = null;
        if (action.Kind == ActionKind.RemoveFolder)
        {
            if (!Directory.Exists(action.SourcePath)) return "Already gone";
            if (Directory.EnumerateFileSystemEntries(action.SourcePath).Any()) return "No longer empty";
            Directory.Delete(action.SourcePath);
            return null;
        }

        var file = new FileInfo(action.SourcePath);
        if (!file.Exists) return "Gone since the preview";
        if (file.Length != action.SizeBytes || file.LastWriteTimeUtc != action.LastWriteTimeUtc) return "Changed since the preview";
        if (SafetyGuard.IsInUse(file.FullName)) return "Open in another program";

        // A quarantined file keeps the path it had inside the folder, so History can say where it came from.
        var target = action.Kind == ActionKind.Quarantine
            ? Path.Combine(quarantine, Path.GetRelativePath(root, file.FullName))
            : action.DestinationPath!;
        var folder = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(folder);
        // A name taken since the preview gets the next free number rather than overwriting anything.
        if (PathUtil.Exists(target)) target = PathUtil.PickFreeName(folder, Path.GetFileName(target), PathUtil.Exists);
        File.Move(file.FullName, target);
        destination = target;
        return null;
    }
}
