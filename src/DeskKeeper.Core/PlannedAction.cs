namespace DeskKeeper.Core;

/// <summary>What a planned action does to its file or folder.</summary>
public enum ActionKind { Move, Quarantine, RemoveFolder }

/// <summary>Why an action is in the plan; the preview lists its groups in this order.</summary>
public enum ActionReason { Rule, Sort, Duplicate, OldInstaller, EmptyFolder }

/// <summary>One step of a <see cref="CleanPlan"/>, with what the file looked like when it was planned.</summary>
public sealed class PlannedAction
{
    public required ActionKind Kind { get; init; }
    public required ActionReason Reason { get; init; }
    public required string SourcePath { get; init; }

    /// <summary>Where a moved file goes; null for quarantine (decided when it runs) and folder removal.</summary>
    public string? DestinationPath { get; init; }

    public long SizeBytes { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }

    /// <summary>Why, in words, for the preview.</summary>
    public string? Detail { get; init; }

    /// <summary>The key of the duplicate set this extra copy belongs to, in <see cref="CleanPlan.DuplicateKeepers"/>.</summary>
    public string? DuplicateGroup { get; init; }
}

/// <summary>A file that is left where it is, and why.</summary>
public sealed record SkippedFile(string Path, string Reason);

/// <summary>The copy of a duplicate set that stays.</summary>
public sealed record DuplicateKeeper(string Path, long Length, DateTime LastWriteTimeUtc);

/// <summary>Identical files: the one to keep and the extra copies that may go.</summary>
public sealed record DuplicateSet(FileInfo Keeper, IReadOnlyList<FileInfo> ExtraCopies);

/// <summary>Thrown when a folder may not be cleaned; the message is one plain sentence for the user.</summary>
public sealed class FolderNotAllowedException : Exception
{
    public FolderNotAllowedException(string message) : base(message)
    {
    }
}

public enum Edition { Free, Pro }
