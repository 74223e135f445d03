using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DeskKeeper.Core;

/// <summary>
/// Free or Pro. Pro comes from an activation certificate that the licence server
/// signs and this class verifies against <see cref="ProductInfo.LicensePublicKey"/>;
/// anything missing, tampered with, for another machine or expired is Free.
/// </summary>
public sealed class LicenseService
{
    /// <summary>How long a certificate is trusted before the server is asked again.</summary>
    public static TimeSpan RefreshEvery { get; } = TimeSpan.FromDays(7);

    private readonly string _server;
    private readonly string _path;
    private readonly HttpClient _http;

    public LicenseService(string server, string certificatePath, HttpMessageHandler? handler = null)
    {
        _server = server.TrimEnd('/');
        _path = certificatePath;
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(20) };
        State = Load() is { } certificate ? ProState(certificate) : LicenseState.Free();
    }

    public static LicenseService CreateDefault() =>
        new(ProductInfo.LicenseServer, Path.Combine(DeskKeeperPaths.DataFolder, "license.json"));

    public LicenseState State { get; private set; }

    public event Action<LicenseState>? Changed;

    /// <summary>This machine, as certificates name it.</summary>
    public static string MachineId { get; } =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())))[..16];

    /// <summary>Activates a key for an e-mail address; returns what to tell the user.</summary>
    public async Task<string> ActivateAsync(string? key, string? email)
    {
        var normalized = LicenseKey.Normalize(key);
        if (normalized is null) return "That doesn't look like a Desk Keeper key. It reads DK- and then four groups of five letters and digits.";
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return "Enter the e-mail address the key was bought with.";

        var (signed, refusal, _) = await AskServerAsync("activate", new { key = normalized, email = email.Trim(), machineId = MachineId });
        if (signed is null) return refusal;
        if (Verify(signed) is not { } certificate) return "The licence server's answer could not be verified, so Desk Keeper stays on Free.";

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(signed));
        SetState(ProState(certificate));
        return "Desk Keeper Pro is active. Thank you!";
    }

    /// <summary>Forgets the key on this machine.</summary>
    public void Remove()
    {
        File.Delete(_path);
        SetState(LicenseState.Free());
    }

    /// <summary>Checks the certificate again, and asks the server once it is due. A server that can't be reached changes nothing until expiry.</summary>
    public async Task RefreshIfDueAsync()
    {
        if (Load() is not { } certificate)
        {
            if (State.Edition != Edition.Free) SetState(LicenseState.Free());
            return;
        }
        if (DateTime.UtcNow < certificate.RefreshAfterUtc) return;

        var (signed, refusal, reached) = await AskServerAsync("refresh", new { key = certificate.LicenseKey, email = certificate.Email, machineId = MachineId });
        if (!reached) return;
        if (signed is not null && Verify(signed) is { } renewed)
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(signed));
            SetState(ProState(renewed));
            return;
        }
        File.Delete(_path);
        SetState(LicenseState.Free(signed is null ? refusal : "The licence server's answer could not be verified."));
    }

    /// <summary>The server's signed answer, or why there is none, and whether the server answered at all.</summary>
    private async Task<(SignedActivation? Signed, string Refusal, bool Reached)> AskServerAsync(string call, object request)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync($"{_server}/{call}", request);
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<SignedActivation>(), "", true);
            var error = await response.Content.ReadFromJsonAsync<JsonElement>();
            return (null, error.TryGetProperty("error", out var message) ? message.GetString() ?? "" : $"The licence server refused: {(int)response.StatusCode}.", true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return (null, $"Couldn't reach the licence server: {ex.Message} Try again later.", false);
        }
    }

    /// <summary>The saved certificate when it verifies and still holds; otherwise null.</summary>
    private ActivationCertificate? Load()
    {
        try
        {
            return File.Exists(_path) && JsonSerializer.Deserialize<SignedActivation>(File.ReadAllText(_path)) is { } signed ? Verify(signed) : null;
        }
        catch (JsonException) { return null; }
    }

    private static ActivationCertificate? Verify(SignedActivation signed)
    {
        try
        {
            var payload = Convert.FromBase64String(signed.Payload);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ProductInfo.LicensePublicKey), out _);
            if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256)) return null;
            var certificate = JsonSerializer.Deserialize<ActivationCertificate>(payload);
            return certificate is not null && certificate.MachineId == MachineId && certificate.ExpiresUtc > DateTime.UtcNow ? certificate : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or ArgumentNullException)
        {
            return null;
        }
    }

    private static LicenseState ProState(ActivationCertificate c) =>
        new(Edition.Pro, c.Email, LicenseKey.Mask(c.LicenseKey), c.ExpiresUtc, $"Pro, licensed to {c.Email} until {c.ExpiresUtc.ToLocalTime():d MMM yyyy}");

    private void SetState(LicenseState state)
    {
        State = state;
        Changed?.Invoke(state);
    }
}
