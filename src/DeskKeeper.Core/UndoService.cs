namespace DeskKeeper.Core;

/// <summary>What an undo put back, and what it could not.</summary>
public sealed record UndoResult(int RestoredCount, int RenamedCount, bool NothingToUndo, IReadOnlyList<RunEntry> Problems);

/// <summary>Puts back what a run did: files to where they were, removed folders made again.</summary>
public sealed class UndoService
{
    private readonly RunStore _store;

    public UndoService(RunStore store)
    {
        _store = store;
    }

    /// <exception cref="ArgumentException">No run with this id is in History.</exception>
    public UndoResult Undo(string runId)
    {
        var run = _store.Load(runId) ?? throw new ArgumentException("That clean is no longer in History, so it can't be undone.");
        var pending = run.Entries.Where(e => !e.Undone).ToList();
        if (pending.Count == 0) return new UndoResult(0, 0, true, []);

        int restored = 0, renamed = 0;
        var problems = new List<RunEntry>();
        // Last done, first undone: folders removed at the end of a run come back before anything is moved into them.
        foreach (var entry in Enumerable.Reverse(pending))
        {
            try
            {
                if (entry.Kind == ActionKind.RemoveFolder) Directory.CreateDirectory(entry.Source);
                else if (!File.Exists(entry.Destination)) throw new IOException($"It is no longer at {entry.Destination}.");
                else
                {
                    var folder = Path.GetDirectoryName(entry.Source)!;
                    Directory.CreateDirectory(folder);
                    var target = entry.Source;
                    if (PathUtil.Exists(target))
                    {
                        target = PathUtil.PickFreeName(folder, Path.GetFileName(target), PathUtil.Exists);
                        renamed++;
                    }
                    File.Move(entry.Destination, target);
                }
                entry.Undone = true;
                entry.Problem = null;
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                entry.Problem = ex.Message;
                problems.Add(entry);
            }
        }
        _store.Save(run);
        return new UndoResult(restored, renamed, false, problems);
    }
}
