namespace DeskKeeper.Core;

/// <summary>Walks a folder tree the way every step of a clean does: past hidden, system and linked folders.</summary>
public static class FolderScanner
{
    public static bool ShouldSkip(DirectoryInfo folder) =>
        (folder.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0
        || folder.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
        || folder.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every file under <paramref name="folder"/>, leaving out skipped folders; entries that can't be read are passed over.</summary>
    public static IEnumerable<FileInfo> FilesRecursive(DirectoryInfo folder, CancellationToken cancellationToken)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        var pending = new Stack<DirectoryInfo>([folder]);
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<FileInfo> files;
            List<DirectoryInfo> folders;
            try
            {
                files = current.EnumerateFiles("*", options).ToList();
                folders = current.EnumerateDirectories("*", options).Where(d => !ShouldSkip(d)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var file in files) yield return file;
            foreach (var sub in folders) pending.Push(sub);
        }
    }

    /// <summary>
    /// The part of a folder Desk Keeper looks after: its loose top-level files and the type
    /// folders it sorts into. Files the user filed elsewhere are never removed.
    /// </summary>
    public static bool IsInDeskKeeperArea(string root, string path)
    {
        if (!PathUtil.IsSameOrInside(path, root)) return false;
        var relative = Path.GetRelativePath(PathUtil.Normalize(root), PathUtil.Normalize(path));
        var parts = relative.Split(Path.DirectorySeparatorChar);
        return parts.Length == 1 || FileCategories.IsTypeFolderName(parts[0]);
    }
}
