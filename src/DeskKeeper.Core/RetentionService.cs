namespace DeskKeeper.Core;

/// <summary>Where expired quarantined files go.</summary>
public interface IRecycleBin
{
    void Recycle(string path);
}

/// <summary>Windows' own Recycle Bin, so an expired file can still be restored from there.</summary>
public sealed class WindowsRecycleBin : IRecycleBin
{
    public void Recycle(string path) => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin,
        Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);
}

public sealed record RetentionResult(int RecycledFiles, long RecycledBytes, int RunsRemoved);

/// <summary>
/// Quarantine and History keep 30 days. Runs older than that have their quarantined
/// files sent to the recycle bin and leave History.
/// </summary>
public sealed class RetentionService
{
    private readonly RunStore _store;
    private readonly IRecycleBin _recycleBin;

    public RetentionService(RunStore store, IRecycleBin recycleBin)
    {
        _store = store;
        _recycleBin = recycleBin;
    }

    public RetentionResult ProcessExpired(DateTime utcNow)
    {
        int files = 0, runs = 0;
        long bytes = 0;
        foreach (var run in _store.LoadAll().Where(r => utcNow - r.StartedUtc > Quarantine.KeepFor))
        {
            foreach (var entry in run.Entries.Where(e => e.Kind == ActionKind.Quarantine && !e.Undone && File.Exists(e.Destination)))
            {
                _recycleBin.Recycle(entry.Destination!);
                files++;
                bytes += entry.SizeBytes;
            }
            // The run's own holding folder is empty now, bar the folders that kept the files' places.
            var holding = Path.Combine(Quarantine.FolderFor(run.RootFolder), run.Id);
            if (Directory.Exists(holding) && !Directory.EnumerateFiles(holding, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(holding, recursive: true);
            _store.Delete(run.Id);
            runs++;
        }
        return new RetentionResult(files, bytes, runs);
    }
}
