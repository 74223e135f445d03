namespace DeskKeeper.Core;

/// <summary>The addresses Desk Keeper talks to, and the public half of the key that signs its licences.</summary>
public static class ProductInfo
{
    public const string BuyUrl = "https://deskkeeper.app/pro";

    /// <summary>Where updates are published (Velopack feed).</summary>
    public const string UpdateUrl = "https://deskkeeper.app/updates";

    /// <summary>The licence server; the DESKKEEPER_LICENSE_SERVER environment variable points it elsewhere.</summary>
    public static string LicenseServer =>
        Environment.GetEnvironmentVariable("DESKKEEPER_LICENSE_SERVER") is { Length: > 0 } server ? server : "https://license.deskkeeper.app";

    /// <summary>ECDSA P-256 public key (SubjectPublicKeyInfo, Base64) that activation certificates are verified against.</summary>
    public const string LicensePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHeTCGE8F7HEQidfTsFWlFQk5+nSgA7ZXO53jgrFIhtvivmUAoXtx7+QxV9vd0seW6T0DYrjKRYtIs1s012Zy6w==";
}
