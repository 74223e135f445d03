namespace DeskKeeper.Core;

/// <summary>Path helpers that compare the way Windows does: without regard to case.</summary>
public static class PathUtil
{
    /// <summary>The full path with no trailing separator, except for a root such as C:\ or /.</summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        return full.Length > (Path.GetPathRoot(full)?.Length ?? 0) ? Path.TrimEndingDirectorySeparator(full) : full;
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> or lies under it, by whole path segments.</summary>
    public static bool IsSameOrInside(string path, string folder)
    {
        var p = Normalize(path);
        var f = Normalize(folder);
        if (p.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;
        var prefix = Path.EndsInDirectorySeparator(f) ? f : f + Path.DirectorySeparatorChar;
        return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The full path for <paramref name="fileName"/> in <paramref name="folder"/>, numbered "name (2).ext", "name (3).ext"… while taken.</summary>
    public static string PickFreeName(string folder, string fileName, Func<string, bool> taken)
    {
        var candidate = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var n = 2; taken(candidate); n++)
            candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
        return candidate;
    }

    /// <summary>True when a file or a folder is there.</summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>A short name that is the same for the same folder every time, for Desk Keeper's own per-folder data.</summary>
    internal static string KeyFor(string folder)
    {
        var root = Normalize(folder);
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant())))[..8];
        var name = Path.GetFileName(root);
        return name.Length == 0 ? hash : $"{name}-{hash}";
    }
}

/// <summary>The holding area for quarantined files: outside the cleaned folder, in Desk Keeper's data folder.</summary>
public static class Quarantine
{
    /// <summary>How long quarantined files and History are kept.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

    public static string FolderFor(string root) =>
        Path.Combine(DeskKeeperPaths.DataFolder, "Quarantine", PathUtil.KeyFor(root));
}
