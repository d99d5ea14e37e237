using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Extension methods for integrating TransIP API with HTTP client.
/// Provides convenient methods for TransIP operations on a HttpClient instance.
/// </summary>
public static class TransIpExtensions
{
    /// <summary>
    /// Configures an HttpClient to authenticate with TransIP API.
    /// </summary>
    /// <param name="httpClient">The HttpClient instance to configure.</param>
    /// <param name="jwtToken">The TransIP JWT token for authentication.</param>
    /// <returns>The configured HttpClient instance.</returns>
    public static HttpClient ConfigureTransIpAuth(this HttpClient httpClient, string jwtToken)
    {
        // The null client is reported before the token is checked, so a null client with a bad
        // token raises ArgumentNullException, not InvalidOperationException.
        ArgumentNullException.ThrowIfNull(httpClient);

        // Null, empty and whitespace-only tokens are all rejected here. This check runs before
        // BaseAddress or the header is touched, so a bad token leaves the client exactly as it
        // was.
        if (string.IsNullOrWhiteSpace(jwtToken))
        {
            throw new InvalidOperationException("TransIP token is missing or empty.");
        }

        // The ??= keeps a base address the caller already set and fills in
        // TransIpApiClient.DefaultBaseAddress only when it is null. A client aimed at another
        // endpoint, such as a test server, keeps its target. HttpClient throws if BaseAddress is
        // changed after its first request, so configure the client before sending anything.
        httpClient.BaseAddress ??= TransIpApiClient.DefaultBaseAddress;
        // DefaultRequestHeaders go out with every request on this client, not just TransIP calls.
        // Calling this again replaces the previous token rather than adding a second header. A
        // client shared between callers therefore carries whichever token was set last.
        httpClient.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jwtToken);

        // This returns the same instance, not a copy, so setup can be chained and the caller's
        // reference sees the changes.
        return httpClient;
    }

    /// <summary>
    /// Retrieves all domain names from TransIP.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <returns>List of domain names.</returns>
    public static Task<IReadOnlyList<string>> GetTransIpDomainNamesAsync(this HttpClient httpClient)
    {
        // This and the methods below are thin forwards to TransIpApiClient. They add no validation
        // of their own, so null or empty domain names, entries or lists behave however
        // TransIpApiClient handles them.
        return TransIpApiClient.GetDomainNamesAsync(httpClient);
    }

    /// <summary>
    /// Retrieves domain summaries from TransIP.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <returns>List of domain items.</returns>
    public static Task<IReadOnlyList<DomainItem>> GetTransIpDomainsAsync(this HttpClient httpClient)
    {
        return TransIpApiClient.GetDomainsAsync(httpClient);
    }

    /// <summary>
    /// Retrieves detailed information about a specific domain from TransIP.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name to retrieve information for.</param>
    /// <returns>Detailed domain information.</returns>
    public static Task<DomainDetails> GetTransIpDomainAsync(this HttpClient httpClient, string domainName)
    {
        return TransIpApiClient.GetDomainAsync(httpClient, domainName);
    }

    /// <summary>
    /// Retrieves all DNS entries for a specific domain from TransIP.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name to retrieve DNS entries for.</param>
    /// <returns>List of DNS entries.</returns>
    public static Task<IReadOnlyList<DnsEntry>> GetTransIpDnsEntriesAsync(this HttpClient httpClient, string domainName)
    {
        return TransIpApiClient.GetDnsEntriesAsync(httpClient, domainName);
    }

    /// <summary>
    /// Adds a new DNS entry to a TransIP domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="entry">The DNS entry to add.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task AddTransIpDnsEntryAsync(this HttpClient httpClient, string domainName, DnsEntry entry)
    {
        return TransIpApiClient.AddDnsEntryAsync(httpClient, domainName, entry);
    }

    /// <summary>
    /// Updates an existing DNS entry in a TransIP domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="entry">The updated DNS entry.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task UpdateTransIpDnsEntryAsync(this HttpClient httpClient, string domainName, DnsEntry entry)
    {
        return TransIpApiClient.UpdateDnsEntryAsync(httpClient, domainName, entry);
    }

    /// <summary>
    /// Deletes a DNS entry from a TransIP domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="entry">The DNS entry to delete.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task DeleteTransIpDnsEntryAsync(this HttpClient httpClient, string domainName, DnsEntry entry)
    {
        return TransIpApiClient.DeleteDnsEntryAsync(httpClient, domainName, entry);
    }

    /// <summary>
    /// Sets all DNS entries for a TransIP domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="entries">The DNS entries to set.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task SetTransIpDnsEntriesAsync(this HttpClient httpClient, string domainName, IEnumerable<DnsEntry> entries)
    {
        // The entries sequence goes to SetDnsEntriesAsync as given, without being copied here. Any
        // deferred query inside it runs whenever that method enumerates it.
        return TransIpApiClient.SetDnsEntriesAsync(httpClient, domainName, entries);
    }

    /// <summary>
    /// Adds or updates a DNS entry.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="entry">The DNS entry to add or update.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task AddOrUpdateTransIpDnsEntryAsync(this HttpClient httpClient, string domainName, DnsEntry entry)
    {
        // This is one call to AddOrUpdateDnsEntryAsync, not a lookup here followed by a separate
        // add or update.
        return TransIpApiClient.AddOrUpdateDnsEntryAsync(httpClient, domainName, entry);
    }

    /// <summary>
    /// Checks domain availability for a single domain name.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name to check.</param>
    /// <returns>Domain availability information.</returns>
    public static Task<DomainAvailability> CheckTransIpAvailabilityAsync(this HttpClient httpClient, string domainName)
    {
        return TransIpApiClient.CheckAvailabilityAsync(httpClient, domainName);
    }

    /// <summary>
    /// Checks domain availability for multiple domain names at once.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainNames">The domain names to check.</param>
    /// <returns>List of domain availability results.</returns>
    public static Task<IReadOnlyList<DomainAvailability>> CheckTransIpAvailabilityBatchAsync(this HttpClient httpClient, IEnumerable<string> domainNames)
    {
        // The names go to CheckAvailabilityBatchAsync as one sequence rather than one
        // CheckAvailabilityAsync call per name.
        return TransIpApiClient.CheckAvailabilityBatchAsync(httpClient, domainNames);
    }

    /// <summary>
    /// Retrieves nameservers for a domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <returns>List of nameservers.</returns>
    public static Task<IReadOnlyList<Nameserver>> GetTransIpNameserversAsync(this HttpClient httpClient, string domainName)
    {
        return TransIpApiClient.GetNameserversAsync(httpClient, domainName);
    }

    /// <summary>
    /// Sets nameservers for a domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <param name="nameservers">The nameservers to set.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static Task SetTransIpNameserversAsync(this HttpClient httpClient, string domainName, IEnumerable<Nameserver> nameservers)
    {
        return TransIpApiClient.SetNameserversAsync(httpClient, domainName, nameservers);
    }

    /// <summary>
    /// Retrieves SSL certificates for a domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name.</param>
    /// <returns>List of SSL certificates.</returns>
    public static Task<IReadOnlyList<DomainSslCertificate>> GetTransIpSslCertificatesAsync(this HttpClient httpClient, string domainName)
    {
        return TransIpApiClient.GetSslCertificatesAsync(httpClient, domainName);
    }

    /// <summary>
    /// Generates a TransIP debug report and saves it to the specified directory.
    /// </summary>
    /// <param name="httpClient">The HttpClient instance (for convenience, not used).</param>
    /// <param name="jwtToken">The TransIP JWT token for authentication.</param>
    /// <param name="outputDirectoryPath">Optional. The directory path where the report should be saved.</param>
    /// <param name="log">Optional. A ConsoleLog instance for logging debug entries.</param>
    /// <returns>The full path of the generated report file.</returns>
    public static Task<string> GenerateTransIpReportAsync(this HttpClient httpClient, string jwtToken, string? outputDirectoryPath = null, Galvaza.Shared.BackgroundService.ConsoleLog? log = null)
    {
        // The httpClient argument is ignored. The report generator receives only the token, output
        // directory and log. Base address, headers or handlers set on this client have no effect
        // on the report. A null outputDirectoryPath or log is passed through unchanged.
        return TransIpReportGenerator.GenerateReportAsync(jwtToken, outputDirectoryPath, log);
    }

    /// <summary>
    /// Fixes DNS records for a domain.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="domainName">The domain name to fix.</param>
    /// <param name="log">Optional ConsoleLog for debug output.</param>
    /// <returns>A DnsFixResult indicating what was done or skipped.</returns>
    public static Task<DnsFixResult> FixTransIpDnsAsync(this HttpClient httpClient, string domainName, Galvaza.Shared.BackgroundService.ConsoleLog? log = null)
    {
        // Unlike the report, this passes the caller's client itself to the fixer, together with
        // the optional log.
        return TransIpDnsFixer.FixDomainDnsAsync(httpClient, domainName, log);
    }

    /// <summary>
    /// Fixes DNS records across all domains in the TransIP account.
    /// </summary>
    /// <param name="httpClient">The configured HttpClient instance.</param>
    /// <param name="log">Optional ConsoleLog for debug output.</param>
    /// <returns>A list of DnsFixResult entries for each domain processed.</returns>
    public static Task<IReadOnlyList<DnsFixResult>> FixAllTransIpDnsAsync(this HttpClient httpClient, Galvaza.Shared.BackgroundService.ConsoleLog? log = null)
    {
        // This covers every domain in the account in one call and yields one result per domain
        // processed.
        return TransIpDnsFixer.FixAllDomainsDnsAsync(httpClient, log);
    }

    /// <summary>
    /// Returns a new DnsEntry with the specified Expire value.
    /// Preserves all other properties.
    /// </summary>
    /// <param name="entry">The source DNS entry.</param>
    /// <param name="newExpire">The new TTL value in seconds.</param>
    /// <returns>A new DnsEntry with updated expire.</returns>
    public static DnsEntry WithExpire(this DnsEntry entry, int newExpire) =>
        entry with { Expire = newExpire };

    /// <summary>
    /// Returns a new DnsEntry with the specified Content value.
    /// Preserves all other properties.
    /// </summary>
    /// <param name="entry">The source DNS entry.</param>
    /// <param name="newContent">The new DNS record content.</param>
    /// <returns>A new DnsEntry with updated content.</returns>
    public static DnsEntry WithContent(this DnsEntry entry, string newContent) =>
        entry with { Content = newContent };
}
