/*
 * Runs each typed call of the TransIP client against the stub fixture's account, in both the
 * extension-method form on an HttpClient and the static form that takes the token. Tests in this
 * class and in GeneratorTests share the stub's state, so edits made here to charlie.nl stay
 * visible to later tests.
 */
using Galvaza.Shared.BackgroundService;
using Galvaza.Shared.TransIP;
using static Galvaza.Shared.TransIP.Tests.StubApiFixture;

namespace Galvaza.Shared.TransIP.Tests;

[Collection(StubApiCollection.Name)]
public sealed class ApiTests
{
    private static HttpClient Client() => new HttpClient().ConfigureTransIpAuth(Token);

    [Fact]
    public async Task EmptyTokenIsRefusedByEveryCallThatTakesOne()
    {
        // A whitespace-only token counts as empty, and each call is expected to throw before
        // sending any request.
        Assert.Throws<InvalidOperationException>(() => TransIpApiClient.CreateHttpClient(" "));
        Assert.Throws<InvalidOperationException>(() => new HttpClient().ConfigureTransIpAuth(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransIpReportGenerator.GenerateReportAsync(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransIpDnsFixer.FixAllDomainsDnsAsync(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransIpDnsFixer.FixDomainDnsAsync("", "alpha.nl"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransIpScriptGenerator.RunAsync(new ConsoleLog(), Path.GetTempPath(), ""));
    }

    [Fact]
    public async Task ListsDomainsAndReadsOneDomainsDetailsAndDns()
    {
        // The fixture account lists charlie.nl first, so this expects the names back in
        // alphabetical order rather than account order.
        Assert.Equal(["alpha.nl", "bravo.nl", "charlie.nl", "delta_x.nl"], await TransIpApiClient.GetDomainNamesAsync(Token));

        using var client = Client();
        var bravo = Assert.Single(await client.GetTransIpDomainsAsync(), d => d.Name == "bravo.nl");
        // Dates travel as yyyy-MM-dd strings, so Day(-3) is compared as text.
        Assert.Equal(Day(-3), bravo.ExpirationDate);

        var details = await TransIpApiClient.GetDomainAsync(Token, "alpha.nl");
        Assert.Equal("AUTH-ALPHA", details?.AuthCode);
        Assert.True(details?.IsLocked);
        Assert.Equal(["ns0.transip.net", "ns1.transip.nl"], details?.Nameservers?.Select(n => n.Hostname));

        Assert.Equal(CompliantDns, await client.GetTransIpDnsEntriesAsync("alpha.nl"));
    }

    [Fact]
    public async Task ChangesDnsEntries()
    {
        using var client = Client();
        var a = new DnsEntry("@", 3600, "A", "127.0.0.1");
        var txt = new DnsEntry("@", 3600, "TXT", "old");
        var www = new DnsEntry("www", 3600, "CNAME", "@");
        var mx = new DnsEntry("@", 3600, "MX", TransIpDnsFixer.ExpectedMxContent);

        // Setting replaces the whole list through PUT, whatever charlie.nl held before.
        await client.SetTransIpDnsEntriesAsync("charlie.nl", [a, txt]);
        Assert.Equal([a, txt], await client.GetTransIpDnsEntriesAsync("charlie.nl"));

        await client.AddTransIpDnsEntryAsync("charlie.nl", www);
        // Trace: the list is [a, txt, www]. The update matches on name and type and changes a to
        // 127.0.0.2. The delete drops txt. AddOrUpdate finds www and changes only its TTL. mx has
        // no match, so it is appended, giving [a', www60, mx].
        await TransIpApiClient.UpdateDnsEntryAsync(Token, "charlie.nl", a.WithContent("127.0.0.2"));
        await client.DeleteTransIpDnsEntryAsync("charlie.nl", txt);
        await client.AddOrUpdateTransIpDnsEntryAsync("charlie.nl", www.WithExpire(60));
        await TransIpApiClient.AddOrUpdateDnsEntryAsync(Token, "charlie.nl", mx);

        Assert.Equal([a.WithContent("127.0.0.2"), www.WithExpire(60), mx], await TransIpApiClient.GetDnsEntriesAsync(Token, "charlie.nl"));
    }

    [Fact]
    public async Task ChecksAvailability()
    {
        var own = await TransIpApiClient.CheckAvailabilityAsync(Token, "alpha.nl");
        Assert.Equal("inyouraccount", own?.Status);

        using var client = Client();
        // The blank name is dropped before the batch is checked, so two results come back, and
        // index 1 is unregistered.nl.
        var batch = await client.CheckTransIpAvailabilityBatchAsync(["alpha.nl", " ", "unregistered.nl"]);
        Assert.Equal([("alpha.nl", "inyouraccount"), ("unregistered.nl", "free")], batch.Select(a => (a.DomainName, a.Status)));
        Assert.Equal(["register"], batch[1].Actions);

        Assert.Empty(await client.CheckTransIpAvailabilityBatchAsync(["", "  "]));
    }

    [Fact]
    public async Task SetsNameserversAndReadsCertificates()
    {
        // The second nameserver has no address, so the round trip must keep that field empty for
        // record equality to hold.
        Nameserver[] nameservers = [new("ns1.example.net", "127.0.0.53"), new("ns2.example.net")];
        await TransIpApiClient.SetNameserversAsync(Token, "charlie.nl", nameservers);

        using var client = Client();
        Assert.Equal(nameservers, await client.GetTransIpNameserversAsync("charlie.nl"));

        Assert.Equal([Certificate], await client.GetTransIpSslCertificatesAsync("alpha.nl"));
        // delta_x.nl has no certificates, so the stub answers 404, and the call is expected to
        // turn that into an empty list instead of throwing.
        Assert.Empty(await TransIpApiClient.GetSslCertificatesAsync(Token, "delta_x.nl"));
    }
}
