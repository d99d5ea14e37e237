/*
 * Gives the test collection one running stub and the data that tests compare against. StartAsync
 * builds the stub with a given account, starts it on a port the OS picks and points
 * TRANSIP_API_URL at it. InitializeAsync uses this for the shared account, and Restore points the
 * variable back after a test has started its own stub.
 */
using System.Text.Json;
using Galvaza.Shared.TransIP;
using Microsoft.AspNetCore.Builder;

namespace Galvaza.Shared.TransIP.Tests;

/// <summary>
/// Starts the stand-in API from stubs/ on a free loopback port with the tests' own account and points TRANSIP_API_URL at it.
/// Every test that calls the API is in this one collection, so they run one at a time against the same state.
/// </summary>
public sealed class StubApiFixture : IAsyncLifetime
{
    public const string Token = "test-token";

    /// <summary>
    /// alpha.nl's records, which are the target state the fixer should reach.
    /// </summary>
    public static readonly DnsEntry[] CompliantDns =
    [
        new("@", 86400, "A", "127.0.0.1"),
        new("@", 86400, "MX", TransIpDnsFixer.ExpectedMxContent),
        new("www", 86400, "CNAME", "@"),
        new("home", 86400, "CNAME", "@"),
        new("remote", 86400, "CNAME", "@"),
        new("status", 86400, "CNAME", "@"),
        new("@", 86400, "TXT", TransIpDnsFixer.ExpectedSpfContent),
        new("_dmarc", 86400, "TXT", TransIpDnsFixer.ExpectedDmarcContent),
    ];

    /// <summary>
    /// bravo.nl's records: its own MX, duplicate SPF and DMARC TXT records, and a 3600 TTL.
    /// </summary>
    public static readonly DnsEntry[] LegacyDns =
    [
        new("@", 3600, "A", "127.0.0.1"),
        new("@", 3600, "MX", "10 mail.bravo.nl."),
        new("@", 3600, "TXT", "v=spf1 mx -all"),
        new("@", 3600, "TXT", "v=spf1 a -all"),
        new("_dmarc", 3600, "TXT", "v=DMARC1; p=none;"),
        new("_dmarc", 3600, "TXT", "v=DMARC1; p=reject;"),
    ];

    public static readonly DomainSslCertificate Certificate = new(1001, "alpha.nl", Day(200), "active");

    private WebApplication? app;
    /// <summary>
    /// Saved so that Restore can point the variable back at this stub.
    /// </summary>
    private string url = "";

    /// <summary>
    /// Offsets today's UTC date. For example, Day(10) is ten days past today, formatted the same
    /// way as expirationDate.
    /// </summary>
    public static string Day(int daysFromToday) => DateTime.UtcNow.Date.AddDays(daysFromToday).ToString("yyyy-MM-dd");

    /// <summary>
    /// Account() with no arguments gives an account with an empty domains array.
    /// </summary>
    public static string Account(params object[] domains) => JsonSerializer.Serialize(new { token = Token, domains });

    public static async Task<(WebApplication App, string Url)> StartAsync(string accountJson)
    {
        // Port 0 lets the OS pick a free port, and the real address is read from Urls after the
        // start.
        var stub = TransIpStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], accountJson);
        await stub.StartAsync();
        var stubUrl = stub.Urls.First().TrimEnd('/') + "/v6/";
        // The variable is process-wide, so every client created afterwards talks to this stub.
        Environment.SetEnvironmentVariable("TRANSIP_API_URL", stubUrl);
        return (stub, stubUrl);
    }

    /// <summary>Points TRANSIP_API_URL back at this fixture's stand-in, after a test started one of its own.</summary>
    public void Restore() => Environment.SetEnvironmentVariable("TRANSIP_API_URL", url);

    /// <summary>
    /// delta_x.nl has no dnsEntries or sslCertificates keys, so the stub gives it empty lists.
    /// </summary>
    public async Task InitializeAsync() => (app, url) = await StartAsync(Account(
        new { name = "charlie.nl", status = "active", expirationDate = Day(10), dnsEntries = Array.Empty<DnsEntry>() },
        new
        {
            name = "alpha.nl", status = "active", registrationDate = Day(-800), expirationDate = Day(400), authCode = "AUTH-ALPHA",
            isLocked = true, isIsAos = true, nameservers = new[] { new Nameserver("ns0.transip.net"), new Nameserver("ns1.transip.nl") },
            dnsEntries = CompliantDns, sslCertificates = new[] { Certificate }
        },
        new { name = "delta_x.nl", status = "active", expirationDate = Day(300) },
        new { name = "bravo.nl", status = "active", expirationDate = Day(-3), dnsEntries = LegacyDns }));

    public async Task DisposeAsync() => await app!.DisposeAsync();
}

[CollectionDefinition(Name)]
public sealed class StubApiCollection : ICollectionFixture<StubApiFixture>
{
    public const string Name = "stub API";
}
