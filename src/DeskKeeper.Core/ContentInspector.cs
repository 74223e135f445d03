#if WINDOWS
using Windows.Globalization;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
#endif

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace DeskKeeper.Core;

/// <summary>
/// Reads a file's text so that "Documents containing" rules can decide. Opening a
/// document reveals what it's about and who it's for.
///
/// Nothing here is uploaded anywhere. Image text comes from the OCR engine that
/// ships with Windows, which keeps working offline.
/// </summary>
public sealed partial class ContentInspector
{
    private readonly ConcurrentDictionary<(string Path, long Size, DateTime Changed), FileContent?> _cache = new();

    // Reading a whole book gets expensive, and nothing is gained by it: a rule needs
    // a match, which in practice is in the first page anyway.
    public const int MaxCharacters = 20_000;
    private const int MaxPdfPages = 3;
    private const int MaxOcrPages = 2;

    /// <summary>Scanned PDFs and photos are recognised locally by Windows. On by
    /// default; decoding an image is the slowest part of a sweep and its result is
    /// only ever matched against rules about words.</summary>
    public bool UseTextRecognition { get; init; } = true;

    // Files above these sizes are left alone.
    private const long MaxDocumentBytes = 50L * 1024 * 1024;
    private const long MaxImageBytes = 15L * 1024 * 1024;

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".md", ".csv", ".log", ".rtf", ".html", ".htm", ".xml", ".json" };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };

    private static readonly Dictionary<string, string[]> OfficeParts = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = ["word/document.xml"],
        [".xlsx"] = ["xl/sharedStrings.xml"], // cell values are mostly stored here
        [".pptx"] = ["ppt/slides/slide1.xml", "ppt/slides/slide2.xml", "ppt/slides/slide3.xml"],
        [".odt"] = ["content.xml"],
        [".ods"] = ["content.xml"],
        [".odp"] = ["content.xml"],
    };

    public static bool CanRead(string extension) =>
        TextExtensions.Contains(extension)
        || ImageExtensions.Contains(extension)
        || OfficeParts.ContainsKey(extension)
        || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>What's in the file and what it seems to be about, or null when
    /// there is no text in it. A file that can't be read at all just gets no
    /// match, the same as a file with nothing in it.</summary>
    public FileContent? Read(FileInfo file)
    {
        var extension = file.Extension;
        if (!CanRead(extension) || !file.Exists) return null;
        if (file.Length > (ImageExtensions.Contains(extension) ? MaxImageBytes : MaxDocumentBytes)) return null;

        return _cache.GetOrAdd((file.FullName.ToLowerInvariant(), file.Length, file.LastWriteTimeUtc), _ => Extract(file));
    }

    private FileContent? Extract(FileInfo file)
    {
        string text;
        try
        {
            var extension = file.Extension;
            if (TextExtensions.Contains(extension))
            {
                text = ReadText(file);
            }
            else if (OfficeParts.TryGetValue(extension, out var parts))
            {
                text = ReadOfficeXml(file, parts);
            }
            else if (ImageExtensions.Contains(extension))
            {
                text = UseTextRecognition ? TextRecognition.ReadImage(file.FullName) ?? "" : "";
            }
            else
            {
                text = ReadPdf(file);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Corrupt, encrypted, renamed, or half-written files are expected in the
            // wild. A file we can't read simply doesn't match anything.
            return null;
        }

        text = Tidy(text);
        return text.Length == 0 ? null : new FileContent(text, DocumentClassifier.Classify(text, file.Name));
    }

    private static string ReadText(FileInfo file)
    {
        using var reader = new StreamReader(file.FullName, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[MaxCharacters];
        var read = reader.ReadBlock(buffer, 0, buffer.Length);
        var text = new string(buffer, 0, read);

        // Markup hides words ("Invoice" inside a <td>). Worth stripping for the
        // file types where tags are the norm; don't treat every .txt that has a
        // less-than sign as HTML.
        return file.Extension.StartsWith(".htm", StringComparison.OrdinalIgnoreCase)
            || file.Extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            ? WebUtility.HtmlDecode(XmlTag().Replace(text, " "))
            : text;
    }

    /// <summary>Word, Excel, PowerPoint and OpenDocument files are zip archives of
    /// XML. The text parts are still there, untouched by OCR.</summary>
    private static string ReadOfficeXml(FileInfo file, string[] parts)
    {
        using var archive = ZipFile.OpenRead(file.FullName);
        var text = new StringBuilder();
        foreach (var part in parts)
        {
            var entry = archive.GetEntry(part);
            if (entry is null) continue;
            using var reader = new StreamReader(entry.Open());
            var xml = reader.ReadToEnd();

            // Paragraph and cell boundaries become line breaks, the rest of the tags go.
            xml = ParagraphEnd().Replace(xml, "\n");
            text.Append(WebUtility.HtmlDecode(XmlTag().Replace(xml, ""))).Append('\n');
            if (text.Length > MaxCharacters) break;
        }
        return text.ToString();
    }

    private string ReadPdf(FileInfo file)
    {
        var text = new StringBuilder();
        var options = new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true };
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(file.FullName, options))
        {
            foreach (var page in pdf.GetPages().Take(MaxPdfPages))
            {
                text.AppendLine(string.Join(' ', page.GetWords().Select(w => w.Text)));
                if (text.Length > MaxCharacters) break;
            }
        }

        // A scanned PDF has no text at all, which is exactly when OCR earns its place.
        return text.ToString().Count(char.IsLetter) >= 40 || !UseTextRecognition
            ? text.ToString()
            : TextRecognition.ReadPdfPages(file.FullName, MaxOcrPages) ?? text.ToString();
    }

    private static string Tidy(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = Whitespace().Replace(text, " ").Trim();
        return text.Length <= MaxCharacters ? text : text[..MaxCharacters];
    }

    [GeneratedRegex(@"<[^>]+>")] private static partial Regex XmlTag();
    [GeneratedRegex(@"</(w:p|a:p|text:p|text:h|si)>")] private static partial Regex ParagraphEnd();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
}

/// <summary>On-device text recognition, used for scanned PDFs and photos.</summary>
public static class TextRecognition
{
    private static readonly Lazy<object?> Engine = new(CreateEngine);
    private static readonly Lock EngineLock = new();

    public static bool IsAvailable => Engine.Value is not null;

#if WINDOWS
    /// <summary>Text in an image file, or null when it can't be read. Images come
    /// out of phones at thousands of pixels a side, so they are shrunk to fit the
    /// engine's limit first.</summary>
    public static string? ReadImage(string path)
    {
        if (Engine.Value is not OcrEngine engine) return null;
        var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
        using var stream = file.OpenReadAsync().AsTask().GetAwaiter().GetResult();
        return Recognize(engine, stream);
    }

    /// <summary>Recognises the first pages of a PDF by rendering them to bitmaps.</summary>
    /// <remarks>Rendering goes through Windows' own PDF engine.</remarks>
    public static string? ReadPdfPages(string path, int maxPages)
    {
        if (Engine.Value is not OcrEngine engine) return null;

        var document = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult())
            .AsTask().GetAwaiter().GetResult();

        var text = new StringBuilder();
        var pages = Math.Min((uint)maxPages, document.PageCount);
        for (uint number = 0; number < pages; number++)
        {
            using var page = document.GetPage(number);
            using var image = new InMemoryRandomAccessStream();

            // Rendered at a fixed width rather than full print resolution.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = 1700,
            };
            page.RenderToStreamAsync(image, options).AsTask().GetAwaiter().GetResult();
            image.Seek(0);
            text.AppendLine(Recognize(engine, image));
        }
        return text.ToString();
    }
    private static string? Recognize(OcrEngine engine, IRandomAccessStream stream)
    {
        var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();

        // The engine rejects bitmaps above MaxImageDimension, which phone photos
        // exceed by a factor of five; shrink rather than fail.
        var scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Max(1u, (uint)(decoder.PixelWidth * scale)),
            ScaledHeight = Math.Max(1u, (uint)(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };

        using var bitmap = decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
            .AsTask().GetAwaiter().GetResult();

        // The engine is a shared instance, and only one recognition runs on it
        // at a time.
        using var _ = EngineLock.EnterScope();
        return engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult().Text;
    }
#else
    public static string? ReadImage(string path) => null;
    public static string? ReadPdfPages(string path, int maxPages) => null;
#endif

    private static object? CreateEngine()
    {
#if WINDOWS
        try
        {
            return OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));
        }
        catch (Exception)
        {
            return null; // no OCR pack installed; text-based rules simply won't match images
        }
#else
        return null;
#endif
    }
}

/// <summary>Where DeskKeeper keeps its own data.</summary>
public static class DeskKeeperPaths
{
    /// <summary>The data folder, which the DESKKEEPER_DATA environment variable
    /// overrides. Useful for moving your settings, and mainly for tests, which
    /// would otherwise write into your real data.</summary>
    public static string DataFolder { get; } = Environment.GetEnvironmentVariable("DESKKEEPER_DATA") is { Length: > 0 } folder
        ? PathUtil.Normalize(folder)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeskKeeper");

    public static string RunsFolder => Path.Combine(DataFolder, "runs");

    /// <summary>Where the current user's Downloads folder is, including when
    /// OneDrive has moved it. Environment has no knowledge of that.</summary>
    public static string Downloads
    {
        get
        {
            // FOLDERID_Downloads, from the Known Folders API.
            if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, nint.Zero, out var path) == 0
                && !string.IsNullOrEmpty(path)) return path;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid folderId, uint flags, nint token, out string path);
}
