/*
 * Sorts a file into a bucket by its extension. Each group's space-separated extension list is
 * split once into a case-insensitive lookup, and ForExtension answers from that lookup, falling
 * back to Other. Names lists the groups in declaration order with Other last, and IsTypeFolderName
 * checks folder names against it.
 */
namespace DeskKeeper.Core;

/// <summary>The buckets a file can be sorted into.</summary>
public static class FileCategories
{
    public const string Other = "Other";
    public const string Installers = "Installers";
    public const string Shortcuts = "Shortcuts";

    private static readonly (string Name, string Extensions)[] Groups =
    [
        ("Images", "jpg jpeg png gif bmp webp heic heif svg ico tif tiff avif raw cr2 nef arw dng"),
        ("Videos", "mp4 mkv mov avi wmv webm m4v flv 3gp mpg mpeg"),
        ("Audio", "mp3 wav flac aac ogg m4a wma opus mid midi"),
        ("Documents", "pdf doc docx odt rtf txt md pages"),
        ("Spreadsheets", "xls xlsx xlsm ods csv numbers"),
        ("Presentations", "ppt pptx odp key"),
        ("Archives", "zip rar 7z tar gz tgz bz2 xz iso cab"),
        (Installers, "exe msi msix msixbundle appx appxbundle"),
        (Shortcuts, "lnk url appref-ms website"),
        ("Code", "py js ts jsx tsx json xml html htm css php java cs cpp c h go rs rb sh ps1 bat cmd sql yml yaml ipynb"),
        ("Design", "psd ai fig sketch xd indd eps"),
        ("Fonts", "ttf otf woff woff2"),
        ("Ebooks", "epub mobi azw azw3"),
    ];

    /// <summary>
    /// Static initialisers run in textual order, so this has to stay below Groups; placed above it,
    /// BuildMap would read a null array.
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = BuildMap();

    public static IReadOnlyList<string> Names { get; } =
        [.. Groups.Select(g => g.Name), Other];

    /// <summary>True if a name is one of the type folders the organizer creates.</summary>
    public static bool IsTypeFolderName(string name) => Names.Contains(name, StringComparer.OrdinalIgnoreCase);

    public static string ForExtension(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return Other;

        // Leading dots are trimmed, so ".PDF", "pdf" and "..pdf" all give Documents, while "foo"
        // gives Other.
        return ByExtension.TryGetValue(extension.TrimStart('.'), out var category) ? category : Other;
    }

    private static Dictionary<string, string> BuildMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, list) in Groups)
        {
            foreach (var ext in list.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Assignment rather than Add, so an extension listed in two groups lands in the
                // later one instead of throwing.
                map[ext] = name;
            }
        }

        return map;
    }
}
