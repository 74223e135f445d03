using System.Globalization;

namespace DeskKeeper.Core;

/// <summary>Numbers, sizes and times as the window says them.</summary>
public static class Format
{
    /// <summary>"1 day", "3 loose files".</summary>
    public static string Count(long count, string noun) => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

    /// <summary>Three significant digits in the largest unit that fits: "950 bytes", "12.5 MB", "2.05 TB".</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return Count(bytes, "byte");
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unit = -1;
        do { value /= 1024; unit++; } while (value >= 1000 && unit < units.Length - 1);
        var digits = value >= 100 ? "0" : value >= 10 ? "0.#" : "0.##";
        return $"{value.ToString(digits, CultureInfo.CurrentCulture)} {units[unit]}";
    }

    /// <summary>One sentence saying what a set of planned actions will do.</summary>
    public static string PlanSummary(IEnumerable<PlannedAction> actions)
    {
        var list = actions.ToList();
        var moves = list.Count(a => a.Kind == ActionKind.Move);
        var quarantined = list.Where(a => a.Kind == ActionKind.Quarantine).ToList();
        var folders = list.Count(a => a.Kind == ActionKind.RemoveFolder);
        var parts = new List<string>();
        if (moves > 0) parts.Add($"move {Count(moves, "file")} into folders");
        if (quarantined.Count > 0) parts.Add($"quarantine {Count(quarantined.Count, "file")} ({Size(quarantined.Sum(a => a.SizeBytes))})");
        if (folders > 0) parts.Add($"remove {Count(folders, "empty folder")}");
        return parts.Count == 0 ? "Nothing to do." : $"Desk Keeper will {Join(parts)}.";
    }

    /// <summary>One sentence saying what a run did.</summary>
    public static string DoneSummary(int moved, int quarantined, long quarantinedBytes, int foldersRemoved)
    {
        var parts = new List<string>();
        if (moved > 0) parts.Add($"moved {Count(moved, "file")}");
        if (quarantined > 0) parts.Add($"quarantined {Count(quarantined, "file")} ({Size(quarantinedBytes)})");
        if (foldersRemoved > 0) parts.Add($"removed {Count(foldersRemoved, "empty folder")}");
        if (parts.Count == 0) return "Nothing was changed.";
        var text = Join(parts);
        return char.ToUpperInvariant(text[0]) + text[1..] + ".";
    }

    /// <summary>How long ago, in the words a person would use: "just now", "5 minutes ago", "yesterday", "on 3 Mar 2026".</summary>
    public static string Ago(DateTime utc)
    {
        var ago = DateTime.UtcNow - utc;
        if (ago < TimeSpan.FromMinutes(1)) return "just now";
        if (ago < TimeSpan.FromHours(1)) return Count((int)ago.TotalMinutes, "minute") + " ago";
        if (ago < TimeSpan.FromDays(1)) return Count((int)ago.TotalHours, "hour") + " ago";
        if (ago < TimeSpan.FromDays(2)) return "yesterday";
        if (ago < TimeSpan.FromDays(30)) return Count((int)ago.TotalDays, "day") + " ago";
        return $"on {utc.ToLocalTime():d MMM yyyy}";
    }

    private static string Join(List<string> parts) =>
        parts.Count == 1 ? parts[0] : string.Join(", ", parts[..^1]) + " and " + parts[^1];
}
