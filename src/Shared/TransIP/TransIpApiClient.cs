/*
 * Wraps the domain, DNS, nameserver, availability and SSL-certificate endpoints of the TransIP
 * REST API as static calls built on HttpClient and System.Net.Http.Json. Each operation comes as a
 * pair. The token overload builds a bearer-authenticated client with CreateHttpClient, awaits the
 * client overload and then disposes the client. The client overload checks its arguments and sends
 * one request, except AddOrUpdateDnsEntryAsync, which makes two. Reads return an empty list or
 * null when a successful body deserializes to nothing, and writes throw on a non-success status
 * through EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Minimal transport helpers for the TransIP domains REST API.
/// </summary>
public static class TransIpApiClient
{
    /// <summary>
    /// The environment variable is read on every access rather than cached, so a change to
    /// TRANSIP_API_URL affects each client created afterwards. The fallback ends in a slash so that
    /// relative paths such as "domains" resolve beneath it instead of replacing its last segment,
    /// and an override needs the same trailing slash.
    /// </summary>
    internal static Uri DefaultBaseAddress => new(Environment.GetEnvironmentVariable("TRANSIP_API_URL") ?? "https://api.transip.nl/v6/");

    /// <summary>
    /// Each call returns a new client that the caller owns and must dispose, and every request it
    /// makes carries the token as a Bearer Authorization header. A null, empty or whitespace token
    /// fails here before any network use.
    /// </summary>
    public static HttpClient CreateHttpClient(string jwtToken)
    {
        if (string.IsNullOrWhiteSpace(jwtToken))
            throw new InvalidOperationException("TransIP token is missing or empty.");

        return new HttpClient
        {
            BaseAddress = DefaultBaseAddress,
            DefaultRequestHeaders =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                               "Bearer",
                               jwtToken)
            }
        };
    }

    /// <summary>
    /// Returns all domain names currently set in TransIP domain-control.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetDomainNamesAsync(string jwtToken)
    {
        // The await inside the using scope keeps the client alive until the request finishes.
        // Returning the task without awaiting it would dispose the client while the request is
        // still in flight.
        using var client = CreateHttpClient(jwtToken);
        return await GetDomainNamesAsync(client);
    }

    public static async Task<IReadOnlyList<string>> GetDomainNamesAsync(HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        // GetFromJsonAsync throws HttpRequestException on a non-success status, so an empty result
        // here means a successful response whose body or domain list was null or empty.
        var result  = await httpClient.GetFromJsonAsync<DomainsResult>("domains");
        var domains = result?.Domains;
        if (domains is null || domains.Count <= 0)
            return [];

        // Blank names are dropped, names that differ only in case collapse to their first
        // occurrence, and the rest are sorted ignoring case. For example "b.nl", "A.nl", "a.nl",
        // "" becomes "A.nl", "b.nl".
        return domains
               .Select(domain => domain.Name)
               .Where(name => !string.IsNullOrWhiteSpace(name))
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
               .ToList();
    }

    public static async Task<IReadOnlyList<DomainItem>> GetDomainsAsync(string jwtToken)
    {
        using var client = CreateHttpClient(jwtToken);
        return await GetDomainsAsync(client);
    }

    public static async Task<IReadOnlyList<DomainItem>> GetDomainsAsync(HttpClient httpClient, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        var result = await httpClient.GetFromJsonAsync<DomainsResult>("domains", cancellationToken);
        // Unlike GetDomainNamesAsync, the list is returned as deserialized, with no filtering,
        // de-duplication or sorting.
        return result?.Domains ?? [];
    }

    public static async Task<DomainDetails?> GetDomainAsync(string jwtToken, string domainName)
    {
        using var client = CreateHttpClient(jwtToken);
        return await GetDomainAsync(client, domainName);
    }

    public static async Task<DomainDetails?> GetDomainAsync(HttpClient httpClient, string domainName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        // EscapeDataString percent-encodes the name, so characters such as '/' or '?' stay inside
        // the single path segment instead of changing the route.
        var result = await httpClient.GetFromJsonAsync<DomainResult>($"domains/{Uri.EscapeDataString(domainName)}", cancellationToken);
        return result?.Domain;
    }

    public static async Task<IReadOnlyList<DnsEntry>> GetDnsEntriesAsync(string jwtToken, string domainName)
    {
        using var client = CreateHttpClient(jwtToken);
        return await GetDnsEntriesAsync(client, domainName);
    }

    public static async Task<IReadOnlyList<DnsEntry>> GetDnsEntriesAsync(HttpClient httpClient, string domainName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        var result = await httpClient.GetFromJsonAsync<DnsEntriesResult>($"domains/{Uri.EscapeDataString(domainName)}/dns", cancellationToken);
        return result?.DnsEntries ?? [];
    }

    public static async Task AddDnsEntryAsync(string jwtToken, string domainName, DnsEntry entry)
    {
        using var client = CreateHttpClient(jwtToken);
        await AddDnsEntryAsync(client, domainName, entry);
    }

    public static async Task AddDnsEntryAsync(HttpClient httpClient, string domainName, DnsEntry entry)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(entry);

        // The entry is wrapped in DnsEntryRequest and POSTed as JSON. A non-2xx status throws
        // HttpRequestException from EnsureSuccessStatusCode.
        var request  = new DnsEntryRequest(entry);
        var response = await httpClient.PostAsJsonAsync($"domains/{Uri.EscapeDataString(domainName)}/dns", request);
        response.EnsureSuccessStatusCode();
    }

    public static async Task UpdateDnsEntryAsync(string jwtToken, string domainName, DnsEntry entry)
    {
        using var client = CreateHttpClient(jwtToken);
        await UpdateDnsEntryAsync(client, domainName, entry);
    }

    public static async Task UpdateDnsEntryAsync(HttpClient httpClient, string domainName, DnsEntry entry)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(entry);

        var request         = new DnsEntryRequest(entry);
        // The message is built explicitly so that the same wrapped JSON body used by the POST goes
        // out with the PATCH verb.
        var httpRequest     = new HttpRequestMessage(HttpMethod.Patch, $"domains/{Uri.EscapeDataString(domainName)}/dns")
        {
            Content = JsonContent.Create(request)
        };
        var response = await httpClient.SendAsync(httpRequest);
        response.EnsureSuccessStatusCode();
    }

    public static async Task DeleteDnsEntryAsync(string jwtToken, string domainName, DnsEntry entry)
    {
        using var client = CreateHttpClient(jwtToken);
        await DeleteDnsEntryAsync(client, domainName, entry);
    }

    public static async Task DeleteDnsEntryAsync(HttpClient httpClient, string domainName, DnsEntry entry)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(entry);

        var request         = new DnsEntryRequest(entry);
        // The path names only the domain's DNS collection, so the entry to delete travels in the
        // JSON body of the DELETE request.
        var httpRequest     = new HttpRequestMessage(HttpMethod.Delete, $"domains/{Uri.EscapeDataString(domainName)}/dns")
        {
            Content = JsonContent.Create(request)
        };
        var response = await httpClient.SendAsync(httpRequest);
        response.EnsureSuccessStatusCode();
    }

    public static async Task SetDnsEntriesAsync(string jwtToken, string domainName, IEnumerable<DnsEntry> entries)
    {
        using var client = CreateHttpClient(jwtToken);
        await SetDnsEntriesAsync(client, domainName, entries);
    }

    public static async Task SetDnsEntriesAsync(HttpClient httpClient, string domainName, IEnumerable<DnsEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(entries);

        // The sequence is enumerated once into a list and sent as a single PUT body.
        // TransIpDnsFixer passes every entry it wants to keep, not just the changed ones.
        var request  = new DnsEntriesRequest(entries.ToList());
        var response = await httpClient.PutAsJsonAsync($"domains/{Uri.EscapeDataString(domainName)}/dns", request);
        response.EnsureSuccessStatusCode();
    }

    public static async Task AddOrUpdateDnsEntryAsync(string jwtToken, string domainName, DnsEntry entry)
    {
        using var client = CreateHttpClient(jwtToken);
        await AddOrUpdateDnsEntryAsync(client, domainName, entry);
    }

    public static async Task AddOrUpdateDnsEntryAsync(HttpClient httpClient, string domainName, DnsEntry entry)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(entry);

        // PATCH or POST is chosen by looking for an existing entry with the same name and type,
        // both compared ignoring case. Content and expiry play no part, so an entry with different
        // content still counts as existing. The lookup and the write are separate requests, so the
        // choice reflects the list as it was fetched.
        var existingEntries = await GetDnsEntriesAsync(httpClient, domainName);
        var exists          = existingEntries.Any(e => string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase) &&
                                                       string.Equals(e.Type, entry.Type, StringComparison.OrdinalIgnoreCase));

        if (exists)
        {
            await UpdateDnsEntryAsync(httpClient, domainName, entry);
        }
        else
        {
            await AddDnsEntryAsync(httpClient, domainName, entry);
        }
    }

    public static async Task<DomainAvailability?> CheckAvailabilityAsync(string jwtToken, string domainName)
    {
        using var client = CreateHttpClient(jwtToken);
        return await CheckAvailabilityAsync(client, domainName);
    }

    public static async Task<DomainAvailability?> CheckAvailabilityAsync(HttpClient httpClient, string domainName)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        var result = await httpClient.GetFromJsonAsync<DomainAvailabilityResult>(
            $"domain-availability/{Uri.EscapeDataString(domainName)}");

        return result?.Availability;
    }

    public static async Task<IReadOnlyList<DomainAvailability>> CheckAvailabilityBatchAsync(
        string jwtToken, IEnumerable<string> domainNames)
    {
        using var client = CreateHttpClient(jwtToken);
        return await CheckAvailabilityBatchAsync(client, domainNames);
    }

    public static async Task<IReadOnlyList<DomainAvailability>> CheckAvailabilityBatchAsync(
        HttpClient httpClient, IEnumerable<string> domainNames)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(domainNames);

        // If no names remain after blank ones are filtered out, no request is sent and an empty
        // list is returned.
        var names = domainNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (names.Count == 0)
            return [];

        // The anonymous object serializes to a JSON body holding a single domainNames array of the
        // filtered names.
        var response = await httpClient.PostAsJsonAsync(
            "domain-availability",
            new { domainNames = names });

        response.EnsureSuccessStatusCode();
        // The body is read only after the status check, so an error response throws rather than
        // being parsed as availability data.
        var result = await response.Content.ReadFromJsonAsync<DomainAvailabilityBatchResult>();
        return result?.Availability ?? [];
    }

    public static async Task<IReadOnlyList<Nameserver>> GetNameserversAsync(
        string jwtToken, string domainName)
    {
        using var client = CreateHttpClient(jwtToken);
        return await GetNameserversAsync(client, domainName);
    }

    public static async Task<IReadOnlyList<Nameserver>> GetNameserversAsync(
        HttpClient httpClient, string domainName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        var result = await httpClient.GetFromJsonAsync<NameserversResult>(
            $"domains/{Uri.EscapeDataString(domainName)}/nameservers", cancellationToken);
        return result?.Nameservers ?? [];
    }

    public static async Task SetNameserversAsync(
        string jwtToken, string domainName, IEnumerable<Nameserver> nameservers)
    {
        using var client = CreateHttpClient(jwtToken);
        await SetNameserversAsync(client, domainName, nameservers);
    }

    public static async Task SetNameserversAsync(
        HttpClient httpClient, string domainName, IEnumerable<Nameserver> nameservers)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);
        ArgumentNullException.ThrowIfNull(nameservers);

        // As in SetDnsEntriesAsync, the nameservers are enumerated once and sent together in one
        // PUT.
        var request = new NameserversRequest(nameservers.ToList());
        var response = await httpClient.PutAsJsonAsync(
            $"domains/{Uri.EscapeDataString(domainName)}/nameservers", request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns the SSL certificates for a domain, or an empty list when none exist (404).
    /// </summary>
    public static async Task<IReadOnlyList<DomainSslCertificate>> GetSslCertificatesAsync(
        string jwtToken, string domainName)
    {
        using var client = CreateHttpClient(jwtToken);
        return await GetSslCertificatesAsync(client, domainName);
    }

    public static async Task<IReadOnlyList<DomainSslCertificate>> GetSslCertificatesAsync(
        HttpClient httpClient, string domainName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        // GetAsync is used instead of GetFromJsonAsync so the status can be checked before
        // deserializing. The using disposes the response on every path, including the early 404
        // return.
        using var response = await httpClient.GetAsync(
            $"domains/{Uri.EscapeDataString(domainName)}/ssl-certificates", cancellationToken);

        // Empty endpoint in TransIP returns 404, not { sslCertificates: [] }.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return [];

        // Any non-success status other than 404 still throws here.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<DomainSslCertificatesResult>(cancellationToken);
        return result?.SslCertificates ?? [];
    }
}
