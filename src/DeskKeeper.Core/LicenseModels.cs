using System;

namespace DeskKeeper.Core;

public sealed record ActivationCertificate
{
    public int Version { get; init; } = 1;
    public required string LicenseKey { get; init; }
    public required string Email { get; init; }
    public string? Name { get; init; }
    public required string Plan { get; init; }
    public required string MachineId { get; init; }
    public required DateTime IssuedUtc { get; init; }
    public required DateTime ExpiresUtc { get; init; }

    /// <summary>
    /// Derived on each read, never stored: IssuedUtc plus LicenseService.RefreshEvery. Changing
    /// that interval shifts the refresh time of certificates already issued, and ExpiresUtc plays
    /// no part.
    /// </summary>
    public DateTime RefreshAfterUtc => IssuedUtc + LicenseService.RefreshEvery;
}

public sealed record SignedActivation(string Payload, string Signature);

/// <param name="Edition">The active edition.</param>
/// <param name="Email">The licensed email.</param>
/// <param name="Key">The license key.</param>
/// <param name="ExpiresUtc">Expiry time (UTC), if any.</param>
/// <param name="Summary">One-line human summary.</param>
public sealed record LicenseState(
    Edition Edition,
    string? Email,
    string? Key,
    DateTime? ExpiresUtc,
    string? Summary)
{
    /// <summary>
    /// The free state carries no email, key or expiry; only the summary text can vary.
    /// </summary>
    public static LicenseState Free(string summary = "Free plan")
        => new(Edition.Free, null, null, null, summary);
}
