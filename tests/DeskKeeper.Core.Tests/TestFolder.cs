/*
 * Gives tests a real scratch folder under the system temp folder that is deleted on Dispose. It
 * also offers helpers that write files and create folders with backdated timestamps so age-based
 * logic can be exercised. A module initializer points DESKKEEPER_DATA at a per-run temp folder
 * before any test runs.
 */
using System.Runtime.CompilerServices;

namespace DeskKeeper.Core.Tests;

/// <summary>A real folder under the system temp folder, removed after the test.</summary>
public sealed class TestFolder : IDisposable
{
    /// <summary>
    /// Runs once when the test assembly loads. The full 32-digit GUID gives each run a distinct
    /// data location.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("DESKKEEPER_DATA", Path.Combine(Path.GetTempPath(), "dk-tests-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Created on construction, named from the first 8 hex digits of a GUID.
    /// </summary>
    public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dk-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>Writes a file <paramref name="ageDays"/> days old (old enough for the guard by default).</summary>
    public string Write(string relative, string text = "x", double ageDays = 1) => Write(relative, System.Text.Encoding.UTF8.GetBytes(text), ageDays);

    public string Write(string relative, byte[] bytes, double ageDays = 1)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // The timestamp is set after writing because the write itself would reset it. The default
        // ageDays of 1 gives a file one day old.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    public string Folder(string relative, double ageDays)
    {
        var path = Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;
        // Both the creation and last-write times are backdated.
        Directory.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    /// <summary>
    /// Resolves the path without creating anything.
    /// </summary>
    public string At(string relative) => Path.GetFullPath(Path.Combine(Root, relative));

    public const string Invoice = "INVOICE\nInvoice number: 2291\nBill to: Jane Doe\nInvoice date: 3 March\nAmount due: 120 EUR\n";

    public void Dispose()
    {
        // An IOException, for example from a file that is still open, is ignored so cleanup does
        // not fail the test. Other exceptions still propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
