namespace DeskKeeper.Core;

/// <summary>A snapshot of how much room a folder tree is taking.</summary>
/// <param name="Path">Full path of the folder.</param>
/// <param name="Exists">False when the folder is missing.</param>
/// <param name="TotalBytes">Bytes across everything under the folder.</param>
/// <param name="FileCount">How many files that covers.</param>
/// <param name="LooseFiles">Files at the very top of the folder.</param>
/// <param name="LooseBytes">Bytes held by those loose files.</param>
/// <param name="QuarantineFiles">Files sitting in the quarantine holding area.</param>
/// <param name="QuarantineBytes">Bytes held by the quarantine files.</param>
/// <param name="LastCleanedUtc">Start of the latest run on this folder that completed at least one action; null if never cleaned.</param>
/// <param name="DriveName">The drive the folder lives on, e.g. `Data (D:)`.</param>
/// <param name="DriveFreeBytes">What is still spare on that drive.</param>
/// <param name="DriveTotalBytes">How big the drive is.</param>
public sealed record FolderStats(
    string Path,
    bool Exists,
    long TotalBytes,
    int FileCount,
    int LooseFiles,
    long LooseBytes,
    int QuarantineFiles,
    long QuarantineBytes,
    DateTime? LastCleanedUtc,
    string DriveName,
    long DriveFreeBytes,
    long DriveTotalBytes)
{
    /// <summary>Share of the drive already used, 0..1. Used to colour the drive bar.</summary>
    public double DriveUsedFraction =>
        DriveTotalBytes > 0 ? 1.0 - (double)DriveFreeBytes / DriveTotalBytes : 0.0;

    /// <summary>Measures <paramref name="folder"/>. A missing folder comes back with <c>Exists = false</c>; inaccessible entries are skipped.</summary>
    /// <remarks>
    /// The token is handed to the recursive scan and checked while counting the quarantine area, so a
    /// cancelled measurement throws <see cref="OperationCanceledException"/>.
    /// </remarks>
    public static FolderStats Measure(string folder, IEnumerable<RunSummary> runs,
        CancellationToken cancellationToken = default)
    {
        var root = PathUtil.Normalize(folder);
        // Only runs on this same root, compared case-insensitively, that completed at least one
        // action count here. Max over nullable values gives null when none match, which means
        // never cleaned.
        DateTime? last = runs
            .Where(r => r.RootFolder.Equals(root, StringComparison.OrdinalIgnoreCase) && r.DoneCount > 0)
            .Select(r => (DateTime?)r.StartedUtc)
            .Max();

        // Drive figures are read before the existence check, so a missing folder still reports its
        // drive's space.
        var (driveName, driveFree, driveTotal) = Drive(root);

        // A missing folder keeps its last-cleaned time and drive figures; only the size and count
        // fields are zero.
        if (!Directory.Exists(root))
            return new FolderStats(root, false, 0, 0, 0, 0, 0, 0, last, driveName, driveFree, driveTotal);

        // One recursive pass for the overall figures.
        long total = 0; int count = 0;
        foreach (var f in FolderScanner.FilesRecursive(new DirectoryInfo(root), cancellationToken))
        {
            total += f.Length;
            count++;
        }

        // Loose files are the folder's own top level only.
        var loose = new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { IgnoreInaccessible = true }).ToList();

        int qCount = 0; long qBytes = 0;
        var quarantine = new DirectoryInfo(Quarantine.FolderFor(root));
        if (quarantine.Exists)
        {
            // Hidden and system files are counted too.
            foreach (var f in quarantine.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }))
            {
                // This is checked per file because this enumeration, unlike the recursive scan, is
                // not given the token.
                cancellationToken.ThrowIfCancellationRequested();
                qBytes += f.Length; qCount++;
            }
        }

        return new FolderStats(
            root, true, total, count,
            loose.Count, loose.Sum(f => f.Length),
            qCount, qBytes,
            last, driveName, driveFree, driveTotal);
    }

    // Resolved per root rather than cached.
    private static (string Name, long Free, long Total) Drive(string root)
    {
        try
        {
            var drive = new DriveInfo(System.IO.Path.GetPathRoot(root)!);
            // Label and sizes are only read on a ready drive; a drive that is not ready falls
            // through to the zero fallback.
            if (drive.IsReady)
            {
                var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Local disk" : drive.VolumeLabel;
                // Trimming the backslash turns a name such as D:\ into D:, giving for example Data
                // (D:).
                return ($"{label} ({drive.Name.TrimEnd('\\')})", drive.AvailableFreeSpace, drive.TotalSize);
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A drive that cannot be read simply has no usage bar — the per-folder totals still show.
        }
        // Zero totals make DriveUsedFraction return 0.0. The path root, or the folder itself when
        // it has none, stands in as the name.
        return (System.IO.Path.GetPathRoot(root) ?? root, 0, 0);
    }
}
