using System.Buffers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DeskKeeper.Core;

/// <summary>Finds byte-for-byte duplicate files under a folder.</summary>
/// <remarks>
/// Three cheap stages, in order: group by size, then by a hash of the first 64 KB, then by a hash of
/// the whole file. Files no longer than the prefix skip the last stage, since the prefix is the whole
/// file, so whatever this finds is identical all the way through.
/// </remarks>
internal static partial class DuplicateFinder
{
    /// <summary>Files smaller than this are ignored.</summary>
    public const long MinimumSize = 1024;

    /// <summary>
    /// Also the read buffer size, so a file no longer than this is hashed in one pass and the
    /// prefix hash covers all of it.
    /// </summary>
    private const int PrefixBytes = 64 * 1024;

    /// <summary>
    /// <paramref name="notRemovable"/>: files that must stay wherever they are. A duplicate set is removed
    /// as a whole, so one copy pinned in place must not drag all the others along with it. Such files are
    /// left out of the candidates.
    /// </summary>
    public static List<DuplicateSet> Find(
        string rootFolder,
        SafetyGuard guard,
        DateTime utcNow,
        ISet<string> notRemovable,
        ISet<string> alreadyLeaving,
        CancellationToken cancellationToken)
    {
        // Only files inside the DeskKeeper area and not pinned may be removed; other copies still
        // count as duplicates so a keeper can sit outside the area.
        bool IsCandidate(FileInfo f) =>
            FolderScanner.IsInDeskKeeperArea(rootFolder, f.FullName) && !notRemovable.Contains(f.FullName);

        // Stage 1: cheap narrowing by size.
        bool HasCandidates(List<FileInfo> files) =>
            files.Count > 1 && files.Any(IsCandidate);

        var bySize = new Dictionary<long, List<FileInfo>>();
        foreach (var file in FolderScanner.FilesRecursive(new DirectoryInfo(rootFolder), cancellationToken))
        {
            // Files already planned to leave, too small, or refused by the guard never enter a
            // bucket, so they can neither be removed nor chosen as keeper.
            if (file.Length < MinimumSize || alreadyLeaving.Contains(file.FullName) || guard.CheckFile(file, utcNow) is not null)
            {
                continue;
            }

            // A Dictionary, not LINQ's ToDictionary: repeated sizes are the whole point of buckets.
            if (!bySize.TryGetValue(file.Length, out var bucket))
            {
                bySize[file.Length] = bucket = [];
            }

            bucket.Add(file);
        }

        var results = new List<DuplicateSet>();
        // A size bucket with one file, or with no removable file, is skipped before any file is
        // opened.
        foreach (var sameSize in bySize.Values.Where(HasCandidates))
        {
            foreach (var group in GroupByContent(sameSize, cancellationToken))
            {
                var keeper = ChooseKeeper(rootFolder, group);
                // Reference comparison is enough here, since the keeper is one of the group's own
                // FileInfo objects.
                var removable = group.Where(f => f != keeper && IsCandidate(f)).ToList();
                // A group whose every spare is pinned or outside the area yields no set.
                if (removable.Count > 0)
                {
                    results.Add(new DuplicateSet(keeper, removable));
                }
            }
        }

        return results;
    }

    /// <summary>Prefers a copy outside the DeskKeeper area, then one that reads like an original (no "copy", no "(1)"), then the oldest, then the shortest path.</summary>
    internal static FileInfo ChooseKeeper(string rootFolder, IEnumerable<FileInfo> identical) =>
        identical
            .OrderBy(f => FolderScanner.IsInDeskKeeperArea(rootFolder, f.FullName))
            .ThenBy(f => HasCopyMarker(f.Name))
            .ThenBy(f => f.CreationTimeUtc).ThenBy(f => f.FullName.Length).ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
            .First();

    /// <summary>
    /// True when the file's name looks like it was made by copying another one: a " (2)" or " - Copy"
    /// ending, or a "Copy of " beginning. Windows and most apps add one of these.
    /// </summary>
    internal static bool HasCopyMarker(string fileName) =>
        CopyMarker().IsMatch(Path.GetFileNameWithoutExtension(fileName));

    private static IEnumerable<List<FileInfo>> GroupByContent(List<FileInfo> sameSize, CancellationToken cancellationToken)
    {
        // Unreadable files hash to null and drop out rather than forming a group of their own.
        foreach (var byPrefix in sameSize.GroupBy(f => Hash(f, PrefixBytes, cancellationToken)).Where(g => g.Key is not null && g.Count() > 1))
        {
            // Every file in the bucket has the same length, so checking the first one decides for
            // all.
            if (sameSize[0].Length <= PrefixBytes)
            {
                yield return byPrefix.ToList(); // The prefix IS the whole file.
                continue;
            }

            // Passing long.MaxValue reads to the end of the file, whatever its size.
            foreach (var byWhole in byPrefix.GroupBy(f => Hash(f, long.MaxValue, cancellationToken)).Where(g => g.Key is not null && g.Count() > 1))
            {
                yield return byWhole.ToList();
            }
        }
    }

    /// <summary>SHA-256 of the first <paramref name="maxBytes"/>, or null when the file can't be read.</summary>
    private static string? Hash(FileInfo file, long maxBytes, CancellationToken cancellationToken)
    {
        // The rented array may be longer than asked for; each read is still capped by the bytes
        // remaining.
        var buffer = ArrayPool<byte>.Shared.Rent(PrefixBytes);
        try
        {
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, PrefixBytes, FileOptions.SequentialScan);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var remaining = maxBytes;
            int read;
            // With maxBytes at 64 KB and a 200 KB file this stops after 65,536 bytes; a short read
            // just loops again.
            while (remaining > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hasher.AppendData(buffer, 0, read);
                remaining -= read;
            }

            return Convert.ToHexString(hasher.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that is locked or denied is treated as having no hash, so it is never paired
            // with anything.
            return null;
        }
        finally
        {
            // Returned even when cancellation throws inside the loop.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // Copy(...), " - Copy", " copy" and " (2)" style markers, plus Windows' "Copy of " prefix.
    [GeneratedRegex(@"(\s\(\d+\)|\s-\sCopy(\s\(\d+\))?|[\s_]copy)$|^Copy of\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CopyMarker();
}
