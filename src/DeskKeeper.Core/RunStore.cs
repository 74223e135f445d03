using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeskKeeper.Core;

/// <summary>One clean as History keeps it: what was done, so it can be put back.</summary>
public sealed class RunSummary
{
    public required string Id { get; init; }
    public required string RootFolder { get; init; }
    public required DateTime StartedUtc { get; init; }
    public List<RunEntry> Entries { get; init; } = [];

    [JsonIgnore] public int DoneCount => Entries.Count;
    [JsonIgnore] public int MovedCount => Entries.Count(e => e.Kind == ActionKind.Move);
    [JsonIgnore] public int QuarantinedCount => Entries.Count(e => e.Kind == ActionKind.Quarantine);
    [JsonIgnore] public long QuarantinedBytes => Entries.Where(e => e.Kind == ActionKind.Quarantine).Sum(e => e.SizeBytes);
    [JsonIgnore] public int FoldersRemovedCount => Entries.Count(e => e.Kind == ActionKind.RemoveFolder);

    /// <summary>True once every entry has been put back.</summary>
    [JsonIgnore] public bool IsUndone => Entries.All(e => e.Undone);
}

/// <summary>One thing a run did: a file moved or quarantined from Source to Destination, or a folder removed at Source.</summary>
public sealed class RunEntry
{
    public required ActionKind Kind { get; init; }
    public required string Source { get; init; }
    public string? Destination { get; init; }
    public long SizeBytes { get; init; }
    public bool Undone { get; set; }

    /// <summary>Why the last undo could not put this entry back; null when it could.</summary>
    public string? Problem { get; set; }
}

/// <summary>History: one JSON file a run in <see cref="DeskKeeperPaths.RunsFolder"/>.</summary>
public sealed class RunStore
{
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly string _folder = DeskKeeperPaths.RunsFolder;

    /// <summary>Every run, newest first. A file that can't be read as a run is passed over.</summary>
    public IReadOnlyList<RunSummary> LoadAll()
    {
        if (!Directory.Exists(_folder)) return [];
        var runs = new List<RunSummary>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            try { if (JsonSerializer.Deserialize<RunSummary>(File.ReadAllText(file), Json) is { } run) runs.Add(run); }
            catch (JsonException) { }
        }
        return runs.OrderByDescending(r => r.StartedUtc).ToList();
    }

    public RunSummary? Load(string id)
    {
        var file = FileFor(id);
        return File.Exists(file) ? JsonSerializer.Deserialize<RunSummary>(File.ReadAllText(file), Json) : null;
    }

    /// <summary>Writes the run whole, through a temporary file, so a crash never leaves half a record.</summary>
    public void Save(RunSummary run)
    {
        Directory.CreateDirectory(_folder);
        var file = FileFor(run.Id);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(run, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    public void Delete(string id) => File.Delete(FileFor(id));

    private string FileFor(string id) => Path.Combine(_folder, id + ".json");
}
