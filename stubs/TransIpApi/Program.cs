// Stand-in for the TransIP v6 REST API: it serves only the calls that src/ makes, for running the library
// and its tests on a machine that can't reach the real API. Not the real service.
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvaza.Shared.TransIP;
using Microsoft.AspNetCore.Mvc;

// Serves an in-memory imitation of the v6 domain, DNS, nameserver, certificate and availability
// routes with ASP.NET Core minimal APIs. Build loads the token and domains from the account JSON
// once. A middleware answers 401 to any request whose Authorization header is not exactly that
// bearer token. Every route then reads or edits the shared domain table under one lock, so edits
// vanish when the process stops.
TransIpStub.Build(args).Run();

/// <summary>
/// Builds the stand-in API from an account JSON file (setting "Account", default account.json beside the program),
/// or from the account JSON itself. Changes are kept in memory while it runs.
/// </summary>
public static class TransIpStub
{
    private sealed class StubDomain
    {
        public required DomainDetails Details;
        public required List<DnsEntry> DnsEntries;
        public required List<DomainSslCertificate> SslCertificates;
    }

    private sealed record AvailabilityRequest(List<string> DomainNames);

    public static WebApplication Build(string[] args, string? accountJson = null)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        accountJson ??= File.ReadAllText(app.Configuration["Account"] ?? Path.Combine(AppContext.BaseDirectory, "account.json"));

        var account = JsonNode.Parse(accountJson)!;
        var token = (string)account["token"]!;
        var domains = new Dictionary<string, StubDomain>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in account["domains"]!.AsArray())
        {
            var details = node.Deserialize<DomainDetails>()!;
            domains[details.Name] = new StubDomain
            {
                Details = details,
                DnsEntries = node!["dnsEntries"]?.Deserialize<List<DnsEntry>>() ?? [],
                SslCertificates = node["sslCertificates"]?.Deserialize<List<DomainSslCertificate>>() ?? []
            };
        }

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != $"Bearer {token}")
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        // One lock for all state; each route works on the named domain, or answers 404 when the account lacks it.
        IResult OnDomain(string name, Func<StubDomain, IResult> handle)
        {
            lock (domains)
                return domains.TryGetValue(name, out var domain) ? handle(domain) : Results.NotFound();
        }

        DomainAvailability Availability(string name)
        {
            lock (domains)
                return domains.ContainsKey(name) ? new(name, "inyouraccount", []) : new(name, "free", ["register"]);
        }

        var v6 = app.MapGroup("/v6");
        v6.MapGet("domains", () =>
        {
            lock (domains)
                return Results.Ok(new { domains = domains.Values.Select(d => d.Details).ToList() });
        });
        v6.MapGet("domains/{name}", (string name) => OnDomain(name, d => Results.Ok(new DomainResult(d.Details))));

        v6.MapGet("domains/{name}/dns", (string name) => OnDomain(name, d => Results.Ok(new DnsEntriesResult([.. d.DnsEntries]))));
        v6.MapPost("domains/{name}/dns", (string name, [FromBody] DnsEntryRequest request) => OnDomain(name, d =>
        {
            d.DnsEntries.Add(request.DnsEntry);
            return Results.Created();
        }));
        v6.MapPatch("domains/{name}/dns", (string name, [FromBody] DnsEntryRequest request) => OnDomain(name, d =>
        {
            var entry = request.DnsEntry;
            var index = d.DnsEntries.FindIndex(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase) &&
                                                    string.Equals(e.Type, entry.Type, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Results.NotFound();
            d.DnsEntries[index] = d.DnsEntries[index] with { Content = entry.Content, Expire = entry.Expire };
            return Results.NoContent();
        }));
        v6.MapDelete("domains/{name}/dns", (string name, [FromBody] DnsEntryRequest request) =>
            OnDomain(name, d => d.DnsEntries.Remove(request.DnsEntry) ? Results.NoContent() : Results.NotFound()));
        v6.MapPut("domains/{name}/dns", (string name, [FromBody] DnsEntriesRequest request) => OnDomain(name, d =>
        {
            d.DnsEntries = [.. request.DnsEntries];
            return Results.NoContent();
        }));

        v6.MapGet("domains/{name}/nameservers", (string name) =>
            OnDomain(name, d => Results.Ok(new NameserversResult(d.Details.Nameservers ?? []))));
        v6.MapPut("domains/{name}/nameservers", (string name, [FromBody] NameserversRequest request) => OnDomain(name, d =>
        {
            d.Details = d.Details with { Nameservers = [.. request.Nameservers] };
            return Results.NoContent();
        }));

        // The real API answers 404 for a domain without certificates.
        v6.MapGet("domains/{name}/ssl-certificates", (string name) => OnDomain(name, d =>
            d.SslCertificates.Count == 0 ? Results.NotFound() : Results.Ok(new DomainSslCertificatesResult([.. d.SslCertificates]))));

        v6.MapGet("domain-availability/{name}", (string name) => Results.Ok(new DomainAvailabilityResult(Availability(name))));
        v6.MapPost("domain-availability", ([FromBody] AvailabilityRequest request) =>
            Results.Ok(new DomainAvailabilityBatchResult(request.DomainNames.Select(Availability).ToList())));

        return app;
    }
}
