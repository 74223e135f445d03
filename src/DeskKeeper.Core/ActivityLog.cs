using System.Text.Json;

namespace DeskKeeper.Core;

/// <summary>Files sent to the recycle bin at one time.</summary>
public sealed record RecycledActivity(DateTime Utc, int Files, long Bytes);

/// <summary>What retention recycled, kept in the data folder for the Overview's week, one JSON line each time.</summary>
public sealed class ActivityLog
{
    private readonly string _path;

    public ActivityLog(string? path = null)
    {
        _path = path ?? Path.Combine(DeskKeeperPaths.DataFolder, "activity.jsonl");
    }

    public void RecordRecycled(RetentionResult result, DateTime utcNow)
    {
        if (result.RecycledFiles == 0) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.AppendAllLines(_path, [JsonSerializer.Serialize(new RecycledActivity(utcNow, result.RecycledFiles, result.RecycledBytes))]);
    }

    public IReadOnlyList<RecycledActivity> LoadRecycled(DateTime sinceUtc)
    {
        if (!File.Exists(_path)) return [];
        var list = new List<RecycledActivity>();
        foreach (var line in File.ReadLines(_path))
        {
            try { if (JsonSerializer.Deserialize<RecycledActivity>(line) is { } item && item.Utc >= sinceUtc) list.Add(item); }
            catch (JsonException) { }
        }
        return list;
    }
}

/// <summary>The Overview's figures for a stretch of time.</summary>
public sealed record ActivityReport(string Headline, int FilesSorted, long QuarantinedBytes, int FoldersRemoved, long RecycledBytes)
{
    /// <summary>Sums what runs did between <paramref name="fromUtc"/> and <paramref name="toUtc"/>, less what was undone since.</summary>
    public static ActivityReport Build(IEnumerable<RunSummary> runs, IEnumerable<RecycledActivity> recycled, DateTime fromUtc, DateTime toUtc)
    {
        var done = runs.Where(r => r.StartedUtc >= fromUtc && r.StartedUtc < toUtc)
            .SelectMany(r => r.Entries).Where(e => !e.Undone).ToList();
        var sorted = done.Count(e => e.Kind == ActionKind.Move);
        var quarantined = done.Where(e => e.Kind == ActionKind.Quarantine).Sum(e => e.SizeBytes);
        var folders = done.Count(e => e.Kind == ActionKind.RemoveFolder);
        var recycledBytes = recycled.Where(r => r.Utc >= fromUtc && r.Utc < toUtc).Sum(r => r.Bytes);
        var headline = done.Count == 0
            ? "Nothing tidied this week yet."
            : $"This week Desk Keeper sorted {Format.Count(sorted, "file")} and cleared {Format.Size(quarantined)} of clutter.";
        return new ActivityReport(headline, sorted, quarantined, folders, recycledBytes);
    }
}
