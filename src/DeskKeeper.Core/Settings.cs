using System.Text.Json;

namespace DeskKeeper.Core;

/// <summary>Everything the Rules tab edits: the watched folders and how each is tidied.</summary>
public sealed class DeskKeeperSettings
{
    public List<FolderProfile> Folders { get; set; } = [];

    /// <summary>What a new installation starts with: the Downloads folder, which Free comes configured for.</summary>
    public static DeskKeeperSettings CreateDefault() => new() { Folders = [FolderProfile.SortOnly(DeskKeeperPaths.Downloads)] };

    public FolderProfile? FindFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var wanted = PathUtil.Normalize(path.Trim().Trim('"'));
        return Folders.FirstOrDefault(f => PathUtil.Normalize(f.Path).Equals(wanted, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The settings file in the data folder. It is written on every change, and it is the contract the agent reads.</summary>
public sealed class SettingsStore
{
    private readonly string _path = Path.Combine(DeskKeeperPaths.DataFolder, "settings.json");

    /// <summary>The saved settings, or the defaults when none are saved yet.</summary>
    /// <exception cref="IOException">The file can't be read, or is damaged; it is left as it is.</exception>
    public DeskKeeperSettings Load()
    {
        if (!File.Exists(_path)) return DeskKeeperSettings.CreateDefault();
        try
        {
            return JsonSerializer.Deserialize<DeskKeeperSettings>(File.ReadAllText(_path), RunStore.Json)
                   ?? throw new JsonException("The file is empty.");
        }
        catch (JsonException ex)
        {
            throw new IOException($"{_path} is damaged: {ex.Message}", ex);
        }
    }

    public void Save(DeskKeeperSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(settings, RunStore.Json));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }
}

public enum ScheduleFrequency { Never, Daily, Weekly }

public enum ScheduleMode { Preview, CommitAutomatically }

/// <summary>When a watched folder tidies itself, and how.</summary>
public sealed class FolderSchedule
{
    public ScheduleFrequency Frequency { get; set; }
    public DayOfWeek Day { get; set; } = DayOfWeek.Monday;
    public int Hour { get; set; } = 9;
    public ScheduleMode Mode { get; set; }
    public DateTime? LastRunUtc { get; set; }

    /// <summary>When the setting last changed; the wait is measured from there or from the last run, whichever is later.</summary>
    public DateTime? RestartedUtc { get; set; }

    /// <summary>The next local Hour:00 (on Day, for weekly) after the last run or change; null when it never runs.</summary>
    public DateTime? NextRunLocal(DateTime utcNow)
    {
        if (Frequency == ScheduleFrequency.Never) return null;
        var from = new[] { LastRunUtc, RestartedUtc }.Max() ?? utcNow;
        var after = DateTime.SpecifyKind(from, DateTimeKind.Utc).ToLocalTime();
        var next = after.Date.AddHours(Hour);
        while (next <= after || (Frequency == ScheduleFrequency.Weekly && next.DayOfWeek != Day)) next = next.AddDays(1);
        return next;
    }

    public void Restart(DateTime utcNow) => RestartedUtc = utcNow;

    /// <summary>"Every Monday at 09:00, preview first".</summary>
    public string Describe() => Frequency switch
    {
        ScheduleFrequency.Never => "Only when you click Clean now",
        _ => $"{(Frequency == ScheduleFrequency.Daily ? "Every day" : $"Every {Day}")} at {Hour:00}:00, "
             + (Mode == ScheduleMode.CommitAutomatically ? "tidied automatically" : "preview first"),
    };
}

/// <summary>What each edition may do.</summary>
public static class Features
{
    /// <summary>Why <paramref name="folder"/> is not covered by <paramref name="edition"/>, or null when it is: Free covers only Downloads.</summary>
    public static string? FolderNotIncluded(Edition edition, string folder, string downloads)
    {
        if (edition == Edition.Pro) return null;
        var isDownloads = !string.IsNullOrWhiteSpace(folder)
            && PathUtil.Normalize(folder.Trim().Trim('"')).Equals(PathUtil.Normalize(downloads), StringComparison.OrdinalIgnoreCase);
        return isDownloads ? null : "The Free plan tidies your Downloads folder. Desk Keeper Pro tidies any folder.";
    }

    /// <summary>The profile as this edition runs it. Free only sorts loose files by type and month, where the user has sorting on; the saved profile is not changed.</summary>
    public static FolderProfile ForEdition(FolderProfile profile, Edition edition)
    {
        if (edition == Edition.Pro) return profile;
        var free = FolderProfile.SortOnly(profile.Path);
        free.Name = profile.Name;
        free.SortLooseFiles = profile.SortLooseFiles;
        return free;
    }
}
