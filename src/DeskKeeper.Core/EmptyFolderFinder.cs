namespace DeskKeeper.Core;

/// <summary>Finds folders that are empty, no matter how deep: a folder holding only empty folders is empty too.</summary>
internal static class EmptyFolderFinder
{
    /// <summary>A folder younger than this is never removed, so the ones apps are still building are safe.</summary>
    public static readonly TimeSpan MinimumAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Hidden and system entries are listed too, so a folder holding only such files is not taken
    /// as empty.
    /// </summary>
    private static readonly EnumerationOptions AllEntries = new() { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None };

    /// <summary>
    /// The folders to remove are returned deepest first, so each one can be removed in order (a parent
    /// that has become empty is then removed after its children).
    /// </summary>
    public static List<DirectoryInfo> Find(string rootFolder, DateTime utcNow, CancellationToken cancellationToken)
    {
        var keep = WindowsFolders();
        var empty = new List<DirectoryInfo>();

        bool CheckContents(DirectoryInfo folder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<FileSystemInfo> entries;
            try
            {
                entries = folder.EnumerateFileSystemInfos("*", AllEntries).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed counts as not empty, which keeps it and every
                // folder above it.
                return false;
            }

            // Checked for EVERY folder scanned, so that a single file deep inside somewhere (say
            // Desktop\Pictures\old\deleted) makes every folder above it on Desktop\* safe too.
            var empty = true;
            // No early break: every subfolder must be visited so its own empty descendants are
            // still collected.
            foreach (var entry in entries)
            {
                // Any file, skipped folder or known Windows folder makes the parent non-empty.
                if (entry is not DirectoryInfo sub || FolderScanner.ShouldSkip(sub) || keep.Contains(sub.FullName) || !IsEmpty(sub))
                {
                    empty = false;
                }
            }

            return empty;
        }

        bool IsEmpty(DirectoryInfo folder)
        {
            if (!CheckContents(folder))
            {
                return false;
            }

            // Both times must be at least seven days old; a folder empty but recent blocks its
            // parents as well.
            if (utcNow - folder.LastWriteTimeUtc < MinimumAge || utcNow - folder.CreationTimeUtc < MinimumAge)
            {
                return false;
            }

            // Children are added during their own IsEmpty call before the parent returns, which
            // gives the deepest-first order.
            empty.Add(folder);
            return true;
        }

        // The root itself is only inspected and never added, so it is never removed.
        CheckContents(new DirectoryInfo(rootFolder));
        return empty;
    }

    /// <summary>Known Windows folders (Desktop, Downloads, Documents and the like) that are never removed, even when empty.</summary>
    private static HashSet<string> WindowsFolders()
    {
        var specialFolders = new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.Favorites, Environment.SpecialFolder.Templates
        };

        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { PathUtil.Normalize(DeskKeeperPaths.Downloads) };
        // GetFolderPath returns an empty string for folders that don't exist on this machine;
        // those are left out.
        foreach (var path in specialFolders.Select(Environment.GetFolderPath).Where(p => p.Length > 0))
        {
            folders.Add(PathUtil.Normalize(path));
        }

        return folders;
    }
}
