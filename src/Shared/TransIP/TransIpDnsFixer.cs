/*
 * Brings each domain's DNS records in line with a fixed mail setup: one apex MX with
 * ExpectedMxContent, fallback CNAMEs for four host names, and one apex SPF TXT and one _dmarc TXT
 * with the expected contents. FixDomainDnsAsync reads the current entries and builds a full
 * replacement list in ordered steps, each later step reading the previous step's output. It writes
 * that list back with one SetDnsEntriesAsync PUT only when something changed.
 * FixAllDomainsDnsAsync runs this for each domain in name order and turns a per-domain exception
 * into an error result so the remaining domains still run.
 */
using Galvaza.Shared.BackgroundService;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Audits and fixes DNS records for TransIP domains to enforce standard Google Workspace email security and protection configurations.
/// </summary>
public static class TransIpDnsFixer
{
    public const string ExpectedMxContent = "1 SMTP.GOOGLE.COM.";
    public const string ExpectedSpfContent = "v=spf1 include:_spf.google.com ~all";
    public const string ExpectedDmarcContent = "v=DMARC1; p=none;";

    /// <summary>
    /// Retrieves all domains in the account, audits their DNS entries, and fixes non-compliant records.
    /// </summary>
    public static async Task<IReadOnlyList<DnsFixResult>> FixAllDomainsDnsAsync(string jwtToken, ConsoleLog? log = null)
    {
        if (string.IsNullOrWhiteSpace(jwtToken))
            throw new InvalidOperationException("TransIP token is missing or empty.");

        using var httpClient = TransIpApiClient.CreateHttpClient(jwtToken);
        return await FixAllDomainsDnsAsync(httpClient, log);
    }

    /// <summary>
    /// Retrieves all domains in the account, audits their DNS entries, and fixes non-compliant records.
    /// </summary>
    public static async Task<IReadOnlyList<DnsFixResult>> FixAllDomainsDnsAsync(HttpClient httpClient, ConsoleLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);

        log?.Write("[DNS FIXER] Fetching domain list from TransIP API...");
        var domains = await TransIpApiClient.GetDomainsAsync(httpClient);
        log?.Write($"[DNS FIXER] Auditing and fixing DNS settings for {domains.Count} domain(s)...");

        var results = new List<DnsFixResult>();

        // Domains are sorted ignoring case so logs and results come out in a stable order. An
        // exception from reading or writing a domain's records is logged and recorded as an
        // unchanged result with one error action, and the loop goes on.
        foreach (var domain in domains.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var result = await FixDomainDnsAsync(httpClient, domain.Name, log);
                results.Add(result);
            }
            catch (Exception ex)
            {
                log?.Write($"[ERROR] Failed to audit/fix DNS for '{domain.Name}': {ex.Message}");
                results.Add(new DnsFixResult(
                    DomainName: domain.Name,
                    Changed: false,
                    ActionLogs: [$"Error: {ex.Message}"]));
            }
        }

        return results;
    }

    /// <summary>
    /// Audits and fixes DNS settings for a single domain.
    /// </summary>
    public static async Task<DnsFixResult> FixDomainDnsAsync(string jwtToken, string domainName, ConsoleLog? log = null)
    {
        if (string.IsNullOrWhiteSpace(jwtToken))
            throw new InvalidOperationException("TransIP token is missing or empty.");

        using var httpClient = TransIpApiClient.CreateHttpClient(jwtToken);
        return await FixDomainDnsAsync(httpClient, domainName, log);
    }

    /// <summary>
    /// Audits and fixes DNS settings for a single domain.
    /// </summary>
    public static async Task<DnsFixResult> FixDomainDnsAsync(HttpClient httpClient, string domainName, ConsoleLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentException.ThrowIfNullOrWhiteSpace(domainName);

        // Entries that the steps below leave alone are still copied into updatedEntries, because
        // the final PUT sends this list in full.
        var currentEntries = await TransIpApiClient.GetDnsEntriesAsync(httpClient, domainName);
        var updatedEntries = new List<DnsEntry>();
        var actions = new List<string>();
        bool changed = false;

        // 1. MX Records
        var currentMxs = currentEntries.Where(e => string.Equals(e.Type, DnsRecordType.MX, StringComparison.OrdinalIgnoreCase)).ToList();
        // A valid MX sits at the apex ("@" or a blank name) and has trimmed content equal to
        // ExpectedMxContent, ignoring case. Only the first such entry is chosen.
        var validGoogleMx = currentMxs.FirstOrDefault(e =>
            (string.Equals(e.Name, "@", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(e.Name)) &&
            string.Equals(e.Content.Trim(), ExpectedMxContent, StringComparison.OrdinalIgnoreCase));

        // Non-MX entries always reach the add at the end of the loop. With no valid MX, every MX
        // is dropped. A valid MX that is the only MX is kept. With several MX entries, only those
        // matching the chosen one in name, trimmed content and expiry survive, and just the first
        // survivor is kept.
        foreach (var entry in currentEntries)
        {
            if (string.Equals(entry.Type, DnsRecordType.MX, StringComparison.OrdinalIgnoreCase))
            {
                // If no valid Google MX exists, remove ALL existing MXs because they are non-standard/legacy
                if (validGoogleMx is null)
                {
                    actions.Add($"Removing legacy/non-standard MX record: '{entry.Name}' MX {entry.Expire}s '{entry.Content}'");
                    changed = true;
                    continue; // drop legacy MX
                }

                // If a valid Google MX exists, remove any redundant/duplicate MX records
                if (currentMxs.Count > 1)
                {
                    // ReferenceEquals picks out the exact instance that FirstOrDefault returned.
                    // Entries are records, so == would also match value-equal copies.
                    if (!ReferenceEquals(entry, validGoogleMx))
                    {
                        // For example, with A ('@', 86400, expected content), B ('@', 300,
                        // expected content) and C ('@', 86400, other content), B is dropped for
                        // its expiry and C for its content, leaving only A.
                        if (!string.Equals(entry.Name, validGoogleMx.Name, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(entry.Content.Trim(), validGoogleMx.Content.Trim(), StringComparison.OrdinalIgnoreCase) ||
                            entry.Expire != validGoogleMx.Expire)
                        {
                            actions.Add($"Removing redundant MX record: '{entry.Name}' MX {entry.Expire}s '{entry.Content}'");
                            changed = true;
                            continue; // drop redundant/duplicate MX
                        }
                    }
                    // Only add one of the valid Google MX records if they are exact duplicates
                    if (!updatedEntries.Any(e => string.Equals(e.Type, DnsRecordType.MX, StringComparison.OrdinalIgnoreCase)))
                    {
                        updatedEntries.Add(entry);
                    }
                    continue;
                }
            }

            updatedEntries.Add(entry);
        }

        // Add Google MX if missing
        if (validGoogleMx is null)
        {
            // It is added after the loop, so it lands at the end of the list. 86400 seconds is 24
            // hours, the expiry used for every record this class creates or rewrites.
            var newMx = new DnsEntry(
                Name: "@",
                Expire: 86400,
                Type: DnsRecordType.MX,
                Content: ExpectedMxContent);
            updatedEntries.Add(newMx);
            actions.Add($"Added Google MX record: '@' MX 86400 '{ExpectedMxContent}'");
            changed = true;
        }

        // 2. Add CNAME records for www, home, remote, status pointing to @ when no A or CNAME record exists
        var namesToCheck = new List<string> { "www", "home", "remote", "status" };
        // A name counts as covered when updatedEntries holds an A or CNAME entry with that name or
        // with a blank name, so one blank-named A or CNAME entry covers all four names.
        foreach (var nameToCheck in namesToCheck)
        {
            bool hasRecord = updatedEntries.Any(e =>
                (string.Equals(e.Type, DnsRecordType.A, StringComparison.OrdinalIgnoreCase) || 
                 string.Equals(e.Type, DnsRecordType.CNAME, StringComparison.OrdinalIgnoreCase)) &&
                (string.Equals(e.Name, nameToCheck, StringComparison.OrdinalIgnoreCase) || 
                 string.IsNullOrWhiteSpace(e.Name)));

            if (!hasRecord)
            {
                var newCname = new DnsEntry(
                    Name: nameToCheck,
                    Expire: 86400,
                    Type: DnsRecordType.CNAME,
                    Content: "@");
                updatedEntries.Add(newCname);
                actions.Add($"Added {nameToCheck.ToUpper()} CNAME record: '{nameToCheck}' CNAME 86400 '@'");
                changed = true;
            }
        }

        // 3. Fix SPF record (apex TXT)
        var currentSpfs = updatedEntries.Where(e =>
            string.Equals(e.Type, DnsRecordType.TXT, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(e.Name) || string.Equals(e.Name, "@", StringComparison.OrdinalIgnoreCase)) &&
            e.Content.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase)).ToList();
        // The filter reads updatedEntries, so it also sees entries added by earlier steps. It
        // matches only apex TXT entries whose content starts with v=spf1, so other apex TXT
        // entries are left as they are.
        var currentSpf = currentSpfs.FirstOrDefault();

        if (currentSpf is null)
        {
            var newSpf = new DnsEntry(
                Name: "@",
                Expire: 86400,
                Type: DnsRecordType.TXT,
                Content: ExpectedSpfContent);
            updatedEntries.Add(newSpf);
            actions.Add($"Added Google SPF TXT record: '@' TXT 86400 '{ExpectedSpfContent}'");
            changed = true;
        }
        else if (currentSpfs.Count > 1 || !string.Equals(currentSpf.Content.Trim(), ExpectedSpfContent, StringComparison.Ordinal))
        {
            // A rewrite happens when there are several SPF entries or the first one, after
            // trimming, differs from ExpectedSpfContent (compared case-sensitively, unlike the MX
            // check). Every matched entry is removed through record value equality. One copy of
            // the first is added back with the expected content and expiry and its other
            // properties kept, so two SPF entries become one.
            updatedEntries.RemoveAll(currentSpfs.Contains);
            var fixedSpf = currentSpf with
            {
                Content = ExpectedSpfContent,
                Expire = 86400
            };
            updatedEntries.Add(fixedSpf);
            actions.Add($"Updated SPF TXT record from '{string.Join("', '", currentSpfs.Select(e => e.Content))}' to '{ExpectedSpfContent}'");
            changed = true;
        }

        // 4. Fix DMARC record (_dmarc TXT)
        var currentDmarcs = updatedEntries.Where(e =>
            string.Equals(e.Type, DnsRecordType.TXT, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(e.Name, "_dmarc", StringComparison.OrdinalIgnoreCase)).ToList();
        // Any TXT entry named _dmarc counts, whatever its content, unlike the v=spf1 prefix check
        // for SPF. The add and rewrite rules then mirror the SPF step.
        var currentDmarc = currentDmarcs.FirstOrDefault();

        if (currentDmarc is null)
        {
            var newDmarc = new DnsEntry(
                Name: "_dmarc",
                Expire: 86400,
                Type: DnsRecordType.TXT,
                Content: ExpectedDmarcContent);
            updatedEntries.Add(newDmarc);
            actions.Add($"Added DMARC TXT record: '_dmarc' TXT 86400 '{ExpectedDmarcContent}'");
            changed = true;
        }
        else if (currentDmarcs.Count > 1 || !string.Equals(currentDmarc.Content.Trim(), ExpectedDmarcContent, StringComparison.Ordinal))
        {
            updatedEntries.RemoveAll(currentDmarcs.Contains);
            var fixedDmarc = currentDmarc with
            {
                Content = ExpectedDmarcContent,
                Expire = 86400
            };
            updatedEntries.Add(fixedDmarc);
            actions.Add($"Updated DMARC TXT record from '{string.Join("', '", currentDmarcs.Select(e => e.Content))}' to '{ExpectedDmarcContent}'");
            changed = true;
        }

        // 5. Apply changes if needed
        if (changed)
        {
            log?.Write($"[DNS FIX] Applying {actions.Count} fix(es) for domain '{domainName}'...");
            foreach (var action in actions)
            {
                log?.Write($" - {action}");
            }

            // The action lines are logged before the write, so if the PUT fails they stay in the
            // log while the exception propagates. FixAllDomainsDnsAsync turns that exception into
            // an error result.
            await TransIpApiClient.SetDnsEntriesAsync(httpClient, domainName, updatedEntries);
            log?.Write($"[SUCCESS] DNS settings updated for '{domainName}'.");
        }
        else
        {
             log?.Write($"[OK] Domain '{domainName}' DNS settings are already compliant.");
        }

        // actions is empty when nothing changed, and otherwise lists each change in step order.
        return new DnsFixResult(domainName, changed, actions);
    }
}
