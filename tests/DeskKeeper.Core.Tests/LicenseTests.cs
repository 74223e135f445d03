/*
 * Tests for LicenseService activation and refresh. They use a RefusingServer handler that records
 * each request body and answers every request with 403 Forbidden and a JSON error. The tests check
 * that a refusal, malformed input, a certificate that fails verification, and an unreachable
 * server each leave the Free edition. They also check which of these cases send anything to the
 * server.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace DeskKeeper.Core.Tests;

public class LicenseTests
{
    /// <summary>
    /// A key of the expected shape. One test sends it lowercased, with spaces instead of dashes, to
    /// show that activation turns it back into this form before sending.
    /// </summary>
    private const string WellFormedKey = "DK-ABCDE-FGHJK-MNPQR-STVWX";

    [Fact]
    public async Task A_key_the_server_refuses_leaves_Free_with_the_servers_message()
    {
        using var t = new TestFolder();
        var server = new RefusingServer();
        // The third argument routes requests through the handler, so the address passed as the
        // first argument is never contacted in this test.
        var license = new LicenseService("http://127.0.0.1:1", t.At("license.json"), server);

        var message = await license.ActivateAsync(WellFormedKey.ToLowerInvariant().Replace("-", " "), "jane@example.com");

        Assert.Equal("No such key.", message);
        Assert.Equal(Edition.Free, license.State.Edition);
        // The server's error text is returned as the message, and the request body carries the key
        // in its normalised form.
        Assert.Contains("\"key\":\"DK-ABCDE-FGHJK-MNPQR-STVWX\"", server.Requests.Single());
        // A refused activation writes no licence file.
        Assert.False(File.Exists(t.At("license.json")));
    }

    [Fact]
    public async Task A_malformed_key_is_refused_without_asking_the_server()
    {
        using var t = new TestFolder();
        var server = new RefusingServer();
        var license = new LicenseService("http://127.0.0.1:1", t.At("license.json"), server);

        // Input checks run before any request: a key the format check rejects and an empty e-mail
        // are each refused locally, and the handler records nothing.
        Assert.Contains("doesn't look like", await license.ActivateAsync("DK-ILOU0-00000-00000-00000", "jane@example.com"));
        Assert.Contains("e-mail", await license.ActivateAsync(WellFormedKey, ""));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task A_tampered_certificate_on_disk_gives_Free_and_is_not_sent_for_refresh()
    {
        using var t = new TestFolder();
        var certificate = new ActivationCertificate
        {
            LicenseKey = WellFormedKey, Email = "jane@example.com", Plan = "Pro", MachineId = LicenseService.MachineId,
            IssuedUtc = DateTime.UtcNow.AddDays(-30), ExpiresUtc = DateTime.UtcNow.AddYears(1),
        };
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(certificate));
        // The certificate is saved with a signature that was not made by signing its payload.
        // Verification therefore fails, the service falls back to Free, and it does not send the
        // certificate for refresh.
        File.WriteAllText(t.At("license.json"), JsonSerializer.Serialize(new SignedActivation(payload, Convert.ToBase64String(new byte[64]))));
        var server = new RefusingServer();

        var license = new LicenseService("http://127.0.0.1:1", t.At("license.json"), server);
        await license.RefreshIfDueAsync();

        Assert.Equal(Edition.Free, license.State.Edition);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task A_server_that_cannot_be_reached_is_said_plainly()
    {
        using var t = new TestFolder();
        // With no handler given, the real HTTP client tries the given address and cannot connect.
        // The message says so plainly, and the edition stays Free.
        var license = new LicenseService("http://127.0.0.1:1", t.At("license.json"));
        Assert.StartsWith("Couldn't reach the licence server", await license.ActivateAsync(WellFormedKey, "jane@example.com"));
        Assert.Equal(Edition.Free, license.State.Edition);
    }

    private sealed class RefusingServer : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records the JSON body so tests can check the normalised key and count how many
            // requests arrived.
            Requests.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("{\"error\":\"No such key.\"}", Encoding.UTF8, "application/json"),
            };
        }
    }
}
