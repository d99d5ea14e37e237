/*
 * Builds a Markdown report of every domain in a TransIP account and writes it to disk. The domain
 * list is fetched once through one shared HTTP client, followed by per-domain calls for details,
 * nameservers, SSL certificates and DNS entries. Each of those per-domain calls is wrapped so a
 * failure only logs a warning and leaves that part out of the report. Expiration dates are
 * classified by EvaluateExpiration into four bands, and the result labels both the index table and
 * each domain section. The report is assembled in one StringBuilder and written once at the end,
 * after every domain has been processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Galvaza.Shared.BackgroundService;

namespace Galvaza.Shared.TransIP;

public static class TransIpReportGenerator
{
    /// <summary>
    /// Returns the full path of the written .md file. The token is checked before any directory or
    /// network work happens. Only the initial domain-list call is unguarded, so its failure ends
    /// the method with nothing written.
    /// </summary>
    public static async Task<string> GenerateReportAsync(string jwtToken, string? outputDirectoryPath = null, ConsoleLog? log = null)
    {
        if (string.IsNullOrWhiteSpace(jwtToken))
        {
            throw new InvalidOperationException("TransIP token is missing or empty.");
        }

        // A null or blank path falls back to the Downloads folder inside the current user's
        // profile.
        if (string.IsNullOrWhiteSpace(outputDirectoryPath))
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            outputDirectoryPath = Path.Combine(userProfile, "Downloads");
        }

        // Ensure directory exists
        Directory.CreateDirectory(outputDirectoryPath);

        log?.Write("[REPORT] Fetching domain list from TransIP API...");
        // Every API call below shares this one client, which is disposed when the method returns.
        using var httpClient = TransIpApiClient.CreateHttpClient(jwtToken);

        // 1. Fetch all domains
        var domains = await TransIpApiClient.GetDomainsAsync(httpClient);
        log?.Write($"[REPORT] Discovered {domains.Count} domain(s).");

        var sb = new StringBuilder();
        // Local time is read once, so the header timestamp and the file name always match.
        var now = DateTime.Now;

        // Report header
        sb.AppendLine("# TransIP Domain & DNS Report");
        sb.AppendLine();
        sb.AppendLine($"*Generated on {now:yyyy-MM-dd HH:mm:ss} by Example Software Studio (Galvaza.Shared.TransIP)*");
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        // 2. Build summary index table
        sb.AppendLine("## Domain Index");
        sb.AppendLine();
        if (domains.Count == 0)
        {
            sb.AppendLine("*No domains found in this TransIP account.*");
        }
        else
        {
            sb.AppendLine("| Domain Name | Status | Expiration Date | Health & Expiration Status |");
            sb.AppendLine("| --- | --- | --- | --- |");

            // The same case-insensitive ordering is used in the detail loop below, so the index
            // rows and the sections appear in the same order.
            foreach (var domain in domains.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Must match the anchor built in the detail loop, otherwise the index links break;
                // for example "Example.com" becomes "examplecom" and links to
                // "#domain-examplecom".
                string domainAnchor = domain.Name.ToLowerInvariant().Replace(".", "");
                var expiration = EvaluateExpiration(domain.ExpirationDate);
                sb.AppendLine($"| [{domain.Name}](#domain-{domainAnchor}) | `{domain.Status ?? "active"}` | {domain.ExpirationDate ?? "N/A"} | {expiration.StatusString} |");
            }
        }
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine();

        // 3. Detailed domain sections
        foreach (var domain in domains.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            log?.Write($"[REPORT] Processing domain '{domain.Name}'...");
            string domainAnchor = domain.Name.ToLowerInvariant().Replace(".", "");
            sb.AppendLine($"## Domain: {domain.Name} <a id=\"domain-{domainAnchor}\"></a>");
            sb.AppendLine();

            // Stays null if the detail call fails, and the fields below then fall back to the data
            // from the domain list.
            DomainDetails? details = null;
            try
            {
                details = await TransIpApiClient.GetDomainAsync(httpClient, domain.Name);
            }
            catch (Exception ex)
            {
                log?.Write($"[WARN] Could not fetch detailed information for '{domain.Name}': {ex.Message}");
            }

            // Fallback order is detail value, then list value, then a fixed default.
            string status = details?.Status ?? domain.Status ?? "active";
            string registrationDate = details?.RegistrationDate ?? domain.RegistrationDate ?? "N/A";
            string expirationDate = details?.ExpirationDate ?? domain.ExpirationDate ?? "N/A";

            var expiration = EvaluateExpiration(expirationDate);

            sb.AppendLine("### Domain Information");
            sb.AppendLine();
            sb.AppendLine($"- **Status**: `{status}`");
            sb.AppendLine($"- **Registration Date**: {registrationDate}");
            sb.AppendLine($"- **Expiration Date**: {expirationDate}");
            sb.AppendLine($"- **Expiration Health**: {expiration.StatusString}");

            // IsAlarming is true for both expired and expiring-within-30-days results, so the
            // IsExpired check only picks which word appears in the message.
            if (expiration.IsAlarming || expiration.IsExpired)
            {
                sb.AppendLine();
                sb.AppendLine($"> ⚠️ **ATTENTION REQUIRED**: Domain `{domain.Name}` is {(expiration.IsExpired ? "EXPIRED" : "expiring soon")}. Please renew or verify domain settings promptly.");
                sb.AppendLine();
            }

            // A null detail field also falls back to the list value; the line is omitted only when
            // neither source has a value.
            bool? isLocked = details?.IsLocked ?? domain.IsLocked;
            if (isLocked.HasValue)
            {
                sb.AppendLine($"- **Transfer Lock**: {(isLocked.Value ? "🔒 Locked" : "🔓 Unlocked")}");
            }

            bool? isAos = details?.IsIsAos ?? domain.IsIsAos;
            if (isAos.HasValue)
            {
                sb.AppendLine($"- **Auto-Renew (AOS)**: {(isAos.Value ? "Yes" : "No")}");
            }

            if (!string.IsNullOrWhiteSpace(details?.AuthCode))
            {
                sb.AppendLine($"- **Auth Code / Transfer Code**: `{details.AuthCode}`");
            }

            sb.AppendLine();

            // Nameservers from details or dedicated sub-resource call
            IReadOnlyList<Nameserver> nameservers = details?.Nameservers ?? new List<Nameserver>();
            if (nameservers.Count == 0)
            {
                try
                {
                    nameservers = await TransIpApiClient.GetNameserversAsync(httpClient, domain.Name);
                }
                catch (Exception ex)
                {
                    log?.Write($"[WARN] Could not fetch nameservers for '{domain.Name}': {ex.Message}");
                }
            }

            if (nameservers.Count > 0)
            {
                sb.AppendLine("**Nameservers:**");
                sb.AppendLine();
                foreach (var ns in nameservers)
                {
                    string ips = string.Join(", ", new[] { ns.Ipv4, ns.Ipv6 }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    string ipSuffix = !string.IsNullOrEmpty(ips) ? $" (`{ips}`)" : string.Empty;
                    sb.AppendLine($"- `{ns.Hostname}`{ipSuffix}");
                }
                sb.AppendLine();
            }

            // SSL Certificates
            try
            {
                // A failure here is logged at INFO level and the certificate block is simply left
                // out. An empty result also adds nothing to the report.
                var certificates = await TransIpApiClient.GetSslCertificatesAsync(httpClient, domain.Name);
                if (certificates.Count > 0)
                {
                    sb.AppendLine("**SSL Certificates:**");
                    sb.AppendLine();
                    sb.AppendLine("| Common Name | Status | Expiration Date | Certificate ID |");
                    sb.AppendLine("| --- | --- | --- | --- |");
                    foreach (var cert in certificates)
                    {
                        // A missing common name shows the domain name instead, and a missing
                        // certificate id shows "N/A".
                        sb.AppendLine($"| `{cert.CommonName ?? domain.Name}` | `{cert.Status ?? "active"}` | {cert.ExpirationDate ?? "N/A"} | `{cert.CertificateId?.ToString() ?? "N/A"}` |");
                    }
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                log?.Write($"[INFO] SSL certificate check for '{domain.Name}': {ex.Message}");
            }

            // DNS Entries
            sb.AppendLine("### DNS Settings");
            sb.AppendLine();
            // Unlike the certificate step, a failure here also writes the error message into the
            // report under the DNS Settings heading.
            try
            {
                var dnsEntries = await TransIpApiClient.GetDnsEntriesAsync(httpClient, domain.Name);
                if (dnsEntries.Count == 0)
                {
                    sb.AppendLine("*No DNS records configured for this domain.*");
                }
                else
                {
                    sb.AppendLine("| Name | Type | Expire (TTL) | Content |");
                    sb.AppendLine("| --- | --- | --- | --- |");
                    foreach (var entry in dnsEntries)
                    {
                        // TTL is printed with a seconds suffix, for example 86400s.
                        sb.AppendLine($"| `{entry.Name}` | `{entry.Type}` | {entry.Expire}s | `{entry.Content}` |");
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Write($"[WARN] Could not fetch DNS entries for '{domain.Name}': {ex.Message}");
                sb.AppendLine($"*Error retrieving DNS records: {ex.Message}*");
            }
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        // 4. Write markdown file
        string filename = $"transip_domains_report_{now:yyyyMMdd_HHmmss}.md";
        string fullPath = Path.Combine(outputDirectoryPath, filename);

        // Written in one call, so a failure earlier in the method leaves no partial file.
        await File.WriteAllTextAsync(fullPath, sb.ToString());
        log?.Write($"[SUCCESS] TransIP domain report successfully written to: {fullPath}");

        return fullPath;
    }

    /// <summary>
    /// Returns a flag for 30 days or less, a flag for expired, the day count and a Markdown label.
    /// A missing date yields "Unknown" with 9999 days, and an unparseable date is echoed back
    /// unchanged with 9999 days.
    /// </summary>
    private static (bool IsAlarming, bool IsExpired, int DaysUntilExpiration, string StatusString) EvaluateExpiration(string? expirationDateStr)
    {
        if (string.IsNullOrWhiteSpace(expirationDateStr))
        {
            return (false, false, 9999, "Unknown");
        }

        if (DateTime.TryParse(expirationDateStr, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expirationDate))
        {
            // The day count is rounded up. A date 10.2 days ahead gives 11 and counts as expiring
            // soon, while 45.3 days gives 46 and falls in the 60-day band. A date 0.5 days in the
            // past gives 0, which is still reported as expiring, and only a date 1.2 days past
            // gives -1, which is reported as expired 1 day ago.
            int days = (int)Math.Ceiling((expirationDate - DateTime.UtcNow).TotalDays);
            if (days < 0)
            {
                return (true, true, days, $"🚨 **EXPIRED** ({Math.Abs(days)} days ago on {expirationDate:yyyy-MM-dd})");
            }
            // The bands are checked in order: below 0 is expired, 0 to 30 is alarming, 31 to 60 is
            // a plain warning, and anything later is active.
            if (days <= 30)
            {
                return (true, false, days, $"⚠️ **EXPIRING SOON** (Expires in {days} days on {expirationDate:yyyy-MM-dd})");
            }
            if (days <= 60)
            {
                return (false, false, days, $"⚡ Expiring in {days} days ({expirationDate:yyyy-MM-dd})");
            }
            return (false, false, days, $"🟢 Active (Expires in {days} days on {expirationDate:yyyy-MM-dd})");
        }

        return (false, false, 9999, expirationDateStr);
    }
}
