using DeskKeeper.Core;

namespace DeskKeeper.App.ViewModels;

/// <summary>
/// One drive in the Overview's drive card: its name, what is used, and how much
/// of it is used. The used fraction is what the bar draws, so the bar and the
/// numbers cannot disagree.
/// </summary>
public sealed record DriveOverview(string Name, long FreeBytes, long TotalBytes)
{
    /// <summary>
    /// A zero total would give NaN from 0/0, so an unreadable drive draws an empty bar. 250 GB free
    /// of 1000 GB gives 0.75.
    /// </summary>
    public double UsedFraction =>
        TotalBytes != 0 ? 1.0 - (double)FreeBytes / TotalBytes : 0;

    /// <summary>"123 GB free of 2.05 TB" - the bare words; the window presents them.</summary>
    public string FreeText => $"{Format.Size(FreeBytes)} free of {Format.Size(TotalBytes)}";

    /// <summary>Under a tenth free is when running out stops being hypothetical.</summary>
    public bool IsLow => TotalBytes > 0 && FreeBytes < TotalBytes / 10;
}
