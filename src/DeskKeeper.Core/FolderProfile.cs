namespace DeskKeeper.Core;

/// <summary>One watched folder and the jobs Desk Keeper does in it.</summary>
public sealed class FolderProfile
{
    public required string Path { get; set; }
    public string Name { get; set; } = "";
    public List<FileRule> Rules { get; set; } = [];
    public bool SortLooseFiles { get; set; } = true;
    public bool GroupDocumentsByKind { get; set; }
    public bool RemoveDuplicates { get; set; }
    public bool RemoveOldInstallers { get; set; }
    public int OldInstallerDays { get; set; } = 30;
    public bool RemoveEmptyFolders { get; set; }
    public FolderSchedule Schedule { get; set; } = new();

    /// <summary>Signatures of suggestions the user asked not to see again.</summary>
    public List<string> DismissedSuggestions { get; set; } = [];

    /// <summary>A folder whose loose files are sorted by type and month, and nothing else.</summary>
    public static FolderProfile SortOnly(string path)
    {
        var name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path));
        return new FolderProfile { Path = path, Name = name.Length > 0 ? name : path };
    }

    /// <summary>What this folder does, in one line.</summary>
    public string DescribeJobs()
    {
        var jobs = new List<string>();
        var enabledRules = Rules.Count(r => r.Enabled);
        if (enabledRules > 0) jobs.Add($"follows {Format.Count(enabledRules, "rule")}");
        if (SortLooseFiles) jobs.Add(GroupDocumentsByKind ? "sorts loose files by type and month, documents by kind" : "sorts loose files by type and month");
        if (RemoveDuplicates) jobs.Add("quarantines duplicates");
        if (RemoveOldInstallers) jobs.Add($"quarantines installers older than {Format.Count(OldInstallerDays, "day")}");
        if (RemoveEmptyFolders) jobs.Add("removes empty folders");
        if (jobs.Count == 0) return "Does nothing yet: switch on a job below.";
        var text = string.Join("; ", jobs);
        return char.ToUpperInvariant(text[0]) + text[1..] + ".";
    }
}

/// <summary>What a rule does with the files it matches.</summary>
public enum RuleAction { MoveTo, LeaveAlone, MoveToQuarantine }

/// <summary>One of the user's rules: which files, and what to do with them. Empty conditions match every file.</summary>
public sealed class FileRule
{
    public bool Enabled { get; set; } = true;

    /// <summary>A <see cref="FileCategories"/> name, or null for any type.</summary>
    public string? FileType { get; set; }

    public string? NameContains { get; set; }
    public int? OlderThanDays { get; set; }

    /// <summary>A <see cref="DocumentKind.Name"/>, or null for any content.</summary>
    public string? ContentKind { get; set; }

    public RuleAction Action { get; set; }

    /// <summary>The destination of a MoveTo rule: relative to the watched folder, or a full path.</summary>
    public string? MoveTo { get; set; }

    public bool Matches(FileInfo file, DateTime utcNow, ContentInspector content)
    {
        if (!Enabled) return false;
        if (FileType is not null && !FileType.Equals(FileCategories.ForExtension(file.Extension), StringComparison.OrdinalIgnoreCase)) return false;
        if (NameContains is not null && !file.Name.Contains(NameContains, StringComparison.OrdinalIgnoreCase)) return false;
        if (OlderThanDays is { } days && utcNow - file.LastWriteTimeUtc < TimeSpan.FromDays(days)) return false;
        // Reading the file is the slow part, so it comes last.
        return ContentKind is null || (content.Read(file)?.Kind?.Kind.Name is { } kind && DocumentKinds.Find(ContentKind)?.Name == kind);
    }

    /// <summary>The rule in words: "Invoices older than 30 days: move to Bills".</summary>
    public string Describe()
    {
        var kind = ContentKind is null ? null : DocumentKinds.Find(ContentKind);
        var what = kind is null ? FileType?.ToLowerInvariant() ?? "files"
            : FileType is null ? kind.FolderName.ToLowerInvariant()
            : $"{FileType.ToLowerInvariant()} that look like {kind.WithArticle}";
        if (NameContains is not null) what += $" with \"{NameContains}\" in the name";
        if (OlderThanDays is { } days) what += $" older than {Format.Count(days, "day")}";
        var action = Action switch
        {
            RuleAction.LeaveAlone => "leave alone",
            RuleAction.MoveToQuarantine => "move to quarantine",
            _ => $"move to {MoveTo}",
        };
        return char.ToUpperInvariant(what[0]) + what[1..] + ": " + action;
    }

    /// <summary>The full path of the folder a matching file goes to.</summary>
    /// <exception cref="ArgumentException">No folder is set, or it is not a valid path.</exception>
    public string ResolveFolder(string root, FileInfo file)
    {
        if (string.IsNullOrWhiteSpace(MoveTo)) throw new ArgumentException("Choose a folder to move matching files to.");
        return PathUtil.Normalize(System.IO.Path.IsPathRooted(MoveTo) ? MoveTo : System.IO.Path.Combine(root, MoveTo));
    }
}
