namespace DeskKeeper.Core;

/// <summary>
/// Says no to what Desk Keeper must never touch: whole drives, system folders,
/// its own data, hidden and system files, downloads still in progress and files
/// that were changed moments ago. Each answer is a reason to show, or null.
/// </summary>
public sealed class SafetyGuard
{
    public static SafetyGuard Default { get; } = new();

    /// <summary>A file changed more recently than this may still be being written.</summary>
    public static readonly TimeSpan RecentChange = TimeSpan.FromMinutes(5);

    private static readonly HashSet<string> PartialDownloads = new(StringComparer.OrdinalIgnoreCase)
    { ".crdownload", ".part", ".partial", ".download", ".opdownload", ".tmp" };

    public string? CheckRootFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "Choose a folder first.";
        string root;
        try { root = PathUtil.Normalize(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return $"\"{path}\" is not a folder path.";
        }
        if (!Directory.Exists(root)) return $"The folder {root} doesn't exist.";
        if (root.Equals(Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase))
            return "Desk Keeper doesn't clean a whole drive. Choose a folder on it instead.";
        if (IsSystem(root)) return "This is a system folder, and Desk Keeper leaves system folders alone.";
        if (PathUtil.IsSameOrInside(root, DeskKeeperPaths.DataFolder) || PathUtil.IsSameOrInside(DeskKeeperPaths.DataFolder, root))
            return "This folder holds Desk Keeper's own data, so Desk Keeper leaves it alone.";
        return null;
    }

    public string? CheckFile(FileInfo file, DateTime utcNow)
    {
        if ((file.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return "Hidden or system file";
        if (PartialDownloads.Contains(file.Extension)) return "Download not finished yet";
        if (utcNow - file.LastWriteTimeUtc < RecentChange) return "Changed in the last few minutes";
        return null;
    }

    /// <summary>Whether files may be put into <paramref name="destination"/>. The root itself is allowed.</summary>
    public string? CheckDestinationFolder(string destination, string root)
    {
        var folder = PathUtil.Normalize(destination);
        if (folder.Equals(PathUtil.Normalize(root), StringComparison.OrdinalIgnoreCase)) return null;
        if (folder.Equals(Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase)) return "That would put files at the top of a drive.";
        if (IsSystem(folder)) return "That is a system folder.";
        if (PathUtil.IsSameOrInside(folder, DeskKeeperPaths.DataFolder)) return "That is Desk Keeper's own data folder.";
        return null;
    }

    /// <summary>True when another program has the file open, so it can't be moved safely.</summary>
    public static bool IsInUse(string path)
    {
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private static bool IsSystem(string folder)
    {
        var special = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData }
            .Select(Environment.GetFolderPath).Where(p => p.Length > 0);
        return special.Any(p => PathUtil.IsSameOrInside(folder, p))
            || folder.Split(Path.DirectorySeparatorChar).Any(s => s.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                                                             || s.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase));
    }
}
