using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeskKeeper.Core;

/// <summary>
/// Learns rules from the user's own tidying. Each look remembers the folder's loose
/// files; a file that has gone from the top level since and now sits in one of the
/// folder's own subfolders was moved there by hand. When several such files went to
/// the same place and have something in common, that is offered as a rule.
/// </summary>
public sealed partial class LearningService
{
    /// <summary>How many files must have gone the same way before it counts as a habit.</summary>
    public const int MinimumFiles = 3;

    private sealed record SeenFile(string Name, long Length, DateTime LastWriteTimeUtc);

    private sealed record Memory(List<SeenFile> Loose, List<string> MovedByHand);

    public IReadOnlyList<RuleSuggestion> ObserveAndSuggest(string folder, FolderProfile profile, RunStore store, ContentInspector content)
    {
        var root = PathUtil.Normalize(folder);
        var memoryFile = Path.Combine(DeskKeeperPaths.DataFolder, "learning", PathUtil.KeyFor(root) + ".json");
        var memory = File.Exists(memoryFile)
            ? JsonSerializer.Deserialize<Memory>(File.ReadAllText(memoryFile)) ?? new([], [])
            : new Memory([], []);

        var loose = new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true }).ToList();
        var gone = memory.Loose.Where(s => !loose.Any(f => f.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        if (gone.Count > 0)
        {
            // Moves that Desk Keeper made itself, and its own type folders, are not the user's habits.
            var ours = store.LoadAll().SelectMany(r => r.Entries).Select(e => e.Destination).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var filed = FolderScanner.FilesRecursive(new DirectoryInfo(root), CancellationToken.None)
                .Where(f => !Path.GetDirectoryName(f.FullName)!.Equals(root, StringComparison.OrdinalIgnoreCase)
                            && !FolderScanner.IsInDeskKeeperArea(root, f.FullName) && !ours.Contains(f.FullName))
                .ToList();
            foreach (var seen in gone)
            {
                var moved = filed.FirstOrDefault(f => f.Name.Equals(seen.Name, StringComparison.OrdinalIgnoreCase)
                                                      && f.Length == seen.Length && f.LastWriteTimeUtc == seen.LastWriteTimeUtc);
                if (moved is not null && !memory.MovedByHand.Contains(moved.FullName, StringComparer.OrdinalIgnoreCase))
                    memory.MovedByHand.Add(moved.FullName);
            }
        }

        // Files moved by hand that have since left their new place no longer say anything.
        memory.MovedByHand.RemoveAll(p => !File.Exists(p));
        var remembered = new Memory(loose.Select(f => new SeenFile(f.Name, f.Length, f.LastWriteTimeUtc)).ToList(), memory.MovedByHand);
        Directory.CreateDirectory(Path.GetDirectoryName(memoryFile)!);
        File.WriteAllText(memoryFile, JsonSerializer.Serialize(remembered));

        var suggestions = new List<RuleSuggestion>();
        foreach (var group in memory.MovedByHand.Select(p => new FileInfo(p)).GroupBy(f => Path.GetRelativePath(root, f.DirectoryName!), StringComparer.OrdinalIgnoreCase))
        {
            var files = group.ToList();
            if (files.Count < MinimumFiles) continue;
            if (Common(files, content) is not { } rule) continue;
            rule.MoveTo = group.Key;
            var signature = $"{group.Key}|{rule.ContentKind}|{rule.NameContains}|{rule.FileType}".ToLowerInvariant();
            if (profile.DismissedSuggestions.Contains(signature, StringComparer.OrdinalIgnoreCase)) continue;
            // A rule that already sends these files to this folder makes the suggestion pointless.
            var destination = Path.Combine(root, group.Key);
            if (profile.Rules.Any(r => r.Action == RuleAction.MoveTo && !string.IsNullOrWhiteSpace(r.MoveTo)
                                       && r.ResolveFolder(root, files[0]).Equals(destination, StringComparison.OrdinalIgnoreCase)
                                       && files.All(f => r.Matches(f, DateTime.UtcNow, content))))
                continue;
            suggestions.Add(new RuleSuggestion(rule, files.Count, files.Take(3).Select(f => f.Name).ToList(), signature));
        }
        return suggestions;
    }

    /// <summary>The one condition every file shares: a document kind, else a word of the name, else a file type.</summary>
    private static FileRule? Common(List<FileInfo> files, ContentInspector content)
    {
        var kinds = files.Select(f => content.Read(f)?.Kind?.Kind.Name).Distinct().ToList();
        if (kinds is [{ } kind]) return new FileRule { ContentKind = kind, Action = RuleAction.MoveTo };

        var words = files.Select(f => NameWords().Matches(Path.GetFileNameWithoutExtension(f.Name).ToLowerInvariant()).Select(m => m.Value).ToHashSet()).ToList();
        var shared = words.Skip(1).Aggregate(words[0], (all, next) => [.. all.Intersect(next)])
            .Where(w => w.Length >= 3 && !w.All(char.IsDigit)).OrderByDescending(w => w.Length).FirstOrDefault();
        if (shared is not null) return new FileRule { NameContains = shared, Action = RuleAction.MoveTo };

        var types = files.Select(f => FileCategories.ForExtension(f.Extension)).Distinct().ToList();
        return types is [{ } type] && type != FileCategories.Other ? new FileRule { FileType = type, Action = RuleAction.MoveTo } : null;
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex NameWords();
}
