/*
 * Checks the three generators end to end against the stub: the Markdown report, the DNS fixer and
 * the bash scripts. Each test gets its own temporary output folder. The scripts test also swaps in
 * a second, empty stub and then restores the shared one.
 */
using System.Diagnostics;
using Galvaza.Shared.BackgroundService;
using Galvaza.Shared.TransIP;
using static Galvaza.Shared.TransIP.Tests.StubApiFixture;

namespace Galvaza.Shared.TransIP.Tests;

[Collection(StubApiCollection.Name)]
public sealed class GeneratorTests(StubApiFixture fixture) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh folder, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("transip-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The fixer may write entries in any order, so both sides are sorted by their record text
    /// before comparing.
    /// </summary>
    private static IEnumerable<DnsEntry> Sorted(IEnumerable<DnsEntry> entries) => entries.OrderBy(e => e.ToString());

    [Fact]
    public async Task WritesTheDomainReport()
    {
        var path = await TransIpReportGenerator.GenerateReportAsync(Token, folder, new ConsoleLog());

        Assert.Equal(folder, Path.GetDirectoryName(path));
        Assert.StartsWith("transip_domains_report_", Path.GetFileName(path));
        var report = await File.ReadAllTextAsync(path);
        Assert.Contains("| [alpha.nl](#domain-alphanl) | `active` |", report);
        Assert.Contains($"| [bravo.nl](#domain-bravonl) | `active` | {Day(-3)} | 🚨 **EXPIRED** (3 days ago on {Day(-3)}) |", report);
        Assert.Contains($"| [charlie.nl](#domain-charlienl) | `active` | {Day(10)} | ⚠️ **EXPIRING SOON** (Expires in 10 days on {Day(10)}) |", report);
        Assert.Contains("- **Auth Code / Transfer Code**: `AUTH-ALPHA`", report);
        Assert.Contains("- `ns0.transip.net`", report);
        Assert.Contains("| `alpha.nl` | `active` |", report);
        Assert.Contains("| `_dmarc` | `TXT` | 86400s | `v=DMARC1; p=none;` |", report);
    }

    [Fact]
    public async Task FixesDnsToGoogleWorkspaceAndLeavesCompliantDomainsAlone()
    {
        using var client = new HttpClient().ConfigureTransIpAuth(Token);

        var fixedBravo = await client.FixTransIpDnsAsync("bravo.nl");
        Assert.True(fixedBravo.Changed);
        // Expected result: bravo.nl keeps its own A record with its 3600 TTL, and every other
        // compliant record replaces the legacy MX, the two SPF records and the two DMARC records.
        DnsEntry[] expected = [LegacyDns[0], .. CompliantDns[1..]];
        Assert.Equal(Sorted(expected), Sorted(await client.GetTransIpDnsEntriesAsync("bravo.nl")));

        var compliant = await TransIpDnsFixer.FixDomainDnsAsync(Token, "alpha.nl");
        Assert.False(compliant.Changed);
        Assert.Empty(compliant.ActionLogs);
        Assert.Equal(CompliantDns, await client.GetTransIpDnsEntriesAsync("alpha.nl"));

        var all = await client.FixAllTransIpDnsAsync(new ConsoleLog());
        Assert.Equal(["alpha.nl", "bravo.nl", "charlie.nl", "delta_x.nl"], all.Select(r => r.DomainName));
        // alpha.nl is already compliant and bravo.nl was fixed just above, so only charlie.nl and
        // delta_x.nl still change.
        Assert.Equal([false, false, true, true], all.Select(r => r.Changed));
    }

    [Fact]
    public async Task WritesServerScriptsThatBashAccepts()
    {
        await TransIpScriptGenerator.RunAsync(new ConsoleLog(), folder, Token);

        foreach (var name in new[] { "setup_domains.sh", "setup_ssl.sh", "renew_expiring_ssl.sh" })
        {
            var path = Path.Combine(folder, name);
            var script = await File.ReadAllTextAsync(path);
            // All three scripts must list charlie.nl, alpha.nl and bravo.nl in that order, with no
            // delta_x.nl.
            Assert.Contains("DOMAINS=(\n    \"charlie.nl\"\n    \"alpha.nl\"\n    \"bravo.nl\"\n)\n", script);

            // bash -n only parses the script. Standard error is read before waiting so that a full
            // pipe cannot stall the process.
            using var bash = Process.Start(new ProcessStartInfo("bash", ["-n", path]) { RedirectStandardError = true })!;
            var errors = await bash.StandardError.ReadToEndAsync();
            await bash.WaitForExitAsync();
            Assert.True(bash.ExitCode == 0, $"{name}: {errors}");
        }

        var empty = Directory.CreateTempSubdirectory("transip-empty").FullName;
        // A second stub with no domains repoints TRANSIP_API_URL, and the generator is expected to
        // write no files at all.
        var (stub, _) = await StartAsync(Account());
        try
        {
            await TransIpScriptGenerator.RunAsync(new ConsoleLog(), empty, Token);
            Assert.Empty(Directory.GetFiles(empty));
        }
        finally
        {
            // This runs in finally so that later tests in the collection reach the shared stub
            // even when an assertion fails.
            fixture.Restore();
            await stub.DisposeAsync();
            Directory.Delete(empty, true);
        }
    }
}
