/*
 * Fetches the account's domain list from the TransIP API with a bearer token and turns it into
 * three bash scripts in one output folder. RunAsync checks its arguments, calls the domains
 * endpoint, keeps only names made of ASCII letters, digits, dots and hyphens, and writes that one
 * filtered list into each script's DOMAINS array. setup_domains.sh creates nginx site configs,
 * symlinks and webroots. setup_ssl.sh requests certbot certificates, and renew_expiring_ssl.sh
 * requests them again when they are near expiry. Both SSL scripts read server_name values from the
 * configs that the setup script writes. Running the setup script first gives them the full name
 * list; without those configs they fall back to the bare and www names.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Galvaza.Shared.BackgroundService;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Holds no state; all of the work happens inside one call to RunAsync.
/// </summary>
public static class TransIpScriptGenerator
{
    /// <summary>
    /// Throws InvalidOperationException before any I/O when either string is blank. Otherwise each
    /// run overwrites the three script files in the output folder, or writes nothing if the API
    /// returns no domains.
    /// </summary>
    public static async Task RunAsync(ConsoleLog log, string outputDirectoryPath, string jwtToken)
    {
        if (string.IsNullOrWhiteSpace(outputDirectoryPath))
            throw new InvalidOperationException("TransIP output folder is missing or empty.");
        if (string.IsNullOrWhiteSpace(jwtToken))
            throw new InvalidOperationException("TransIP token is missing or empty.");

        // CreateDirectory builds any missing parent folders and returns the folder that is already
        // there, so a rerun into the same path works.
        var outputDirectory = Directory.CreateDirectory(outputDirectoryPath);
        log.Write("[CONFIG] Output directory: " + outputDirectory.FullName);
        // Only the length is logged, so this line keeps the token text out of the log.
        log.Write($"[CONFIG] JWT token length: {jwtToken.Length}");

        // The client is disposed when RunAsync returns. Relative paths such as "domains" resolve
        // against the TransIP base address.
        using var httpClient = new HttpClient
        {
            BaseAddress = TransIpApiClient.DefaultBaseAddress
        };

        // Every request from this client carries the JWT as a bearer token in the Authorization
        // header.
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", jwtToken);

        log.Write("[HTTP] Configured HttpClient for TransIP API.");
        log.Write("[HTTP] Fetching domains from TransIP...");

        // GetFromJsonAsync throws on a non-success status or on malformed JSON, which ends the run
        // before any script is written. A JSON null body gives a null result, which the next check
        // handles.
        var result = await httpClient.GetFromJsonAsync<DomainsResult>("domains");
        var domains = result?.Domains;

        // Returning here leaves any scripts from an earlier run in place rather than replacing
        // them with empty DOMAINS lists.
        if (domains == null || domains.Count == 0)
        {
            log.Write("[INFO] No domains returned by TransIP. Nothing to generate.");
            return;
        }

        log.Write($"[INFO] Received {domains.Count} domains.");

        // This is the one list shared by all three scripts. Its order follows the API response,
        // and duplicates are not removed.
        var domainNames = new List<string>();

        foreach (var domain in domains)
        {
            // This check also guards against a null Name, which the character check below would
            // throw on.
            if (string.IsNullOrWhiteSpace(domain.Name))
            {
                log.Write("[WARN] Encountered domain entry with empty name; skipping entry.");
                continue;
            }

            // Each name is later written inside double quotes in a bash array, where quotes,
            // dollar signs, backticks or spaces would change what the script does. Allowing only
            // ASCII letters, digits, '.' and '-' keeps each entry a plain word. For example,
            // "shop.example.nl" passes, while "my site.nl" is skipped with a warning.
            if (domain.Name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-')))
            {
                log.Write("[WARN] Encountered domain entry with unsupported characters; skipping entry.");
                continue;
            }

            log.Write("[DOMAIN] Adding domain '" + domain.Name + "' to generated scripts.");
            domainNames.Add(domain.Name);
        }

        // Each script starts with a shebang and a DOMAINS array literal holding one quoted name
        // per line. If every entry was filtered out, the array is empty but the file is still
        // written.
        var sb = new StringBuilder();
        sb.AppendLine("#!/bin/bash");
        sb.AppendLine("# Dynamic setup script generated via .NET 10");
        sb.AppendLine();
        sb.AppendLine("DOMAINS=(");
        foreach (var domainName in domainNames)
            sb.AppendLine($"    \"{domainName}\"");
        sb.AppendLine(")");
        sb.AppendLine();
        // For each domain, the script writes a port-80 server block to sites-available only when
        // that file is absent, so edits made by hand survive a rerun. It then makes sure
        // sites-enabled holds a symlink, deleting a regular file found there, and creates the
        // webroot. It copies background.jpg and index.html from the template folder only when the
        // webroot is empty. After the loop it runs nginx -t and reloads nginx only if the test
        // passes; otherwise it exits with status 1. The single-quoted try_files line keeps $uri
        // literal for nginx.
        sb.AppendLine("# Configuration constants\r\nNGINX_AVAILABLE=\"/etc/nginx/sites-available\"\r\nNGINX_ENABLED=\"/etc/nginx/sites-enabled\"\r\nSOURCE_TEMPLATE=\"/var/www/html/www\"\r\n\r\nfor domain in \"${DOMAINS[@]}\"; do\r\n    CONF_FILE=\"${NGINX_AVAILABLE}/${domain}.conf\"\r\n    ENABLED_FILE=\"${NGINX_ENABLED}/${domain}.conf\"\r\n    TARGET_WWW=\"/var/www/${domain}/www\"\r\n\r\n    echo \"--------------------------------------------------\"\r\n    echo \"Checking system status for: ${domain}\"\r\n\r\n    # 1. Check if {domain}.conf already exists in /etc/nginx/sites-available\r\n    if [ -f \"$CONF_FILE\" ]; then\r\n        echo \"[-] ${domain}.conf already exists. Skipping Nginx configuration.\"\r\n    else\r\n        echo \"[+] Creating Nginx configuration at ${CONF_FILE}...\"\r\n\r\n        # 2. Use single quotes for static text, and inject the actual variable outside the quotes\r\n        echo \"server {\" > \"$CONF_FILE\"\r\n        echo \"    index index.html index.htm;\" >> \"$CONF_FILE\"\r\n        echo \"    root /var/www/${domain}/www;\" >> \"$CONF_FILE\"\r\n        echo \"    server_name ${domain} www.${domain};\" >> \"$CONF_FILE\"\r\n        echo \"    include /etc/nginx/block_ips.conf;\" >> \"$CONF_FILE\"\r\n        echo \"    include /etc/nginx/addheaders.conf;\" >> \"$CONF_FILE\"\r\n        echo \"    include /etc/nginx/badlocations.conf;\" >> \"$CONF_FILE\"\r\n        echo \"    include /etc/nginx/defaultlocations.conf;\" >> \"$CONF_FILE\"\r\n        echo \"    location / {\" >> \"$CONF_FILE\"\r\n\r\n        # We use single quotes here so Bash writes exact '$uri' to the file for Nginx\r\n        echo '        try_files $uri $uri/ =404;' >> \"$CONF_FILE\"\r\n\r\n        echo \"    }\" >> \"$CONF_FILE\"\r\n        echo \"    listen 80;\" >> \"$CONF_FILE\"\r\n        echo \"    listen [::]:80;\" >> \"$CONF_FILE\"\r\n        echo \"}\" >> \"$CONF_FILE\"\r\n    fi\r\n\r\n    # 3. Ensure site is enabled\r\n    if [ -L \"$ENABLED_FILE\" ]; then\r\n        echo \"[-] ${domain}.conf is already enabled.\"\r\n    elif [ -e \"$ENABLED_FILE\" ]; then\r\n        echo \"[WARNING] ${ENABLED_FILE} exists and is not a symlink; removing it.\"\r\n        rm -f \"$ENABLED_FILE\"\r\n        echo \"[+] Enabling ${domain}.conf\"\r\n        ln -s \"$CONF_FILE\" \"$ENABLED_FILE\"\r\n    else\r\n        echo \"[+] Enabling ${domain}.conf\"\r\n        ln -s \"$CONF_FILE\" \"$ENABLED_FILE\"\r\n    fi\r\n\r\n    # 4. Ensure target webroot exists\r\n    if [ ! -d \"$TARGET_WWW\" ]; then\r\n        echo \"[+] Creating directory: ${TARGET_WWW}\"\r\n        mkdir -p \"$TARGET_WWW\"\r\n    fi\r\n\r\n    # 5. If target webroot is empty, copy template assets\r\n    if [ -z \"$(find \"$TARGET_WWW\" -mindepth 1 -print -quit)\" ]; then\r\n        echo \"[+] ${TARGET_WWW} is empty. Copying template assets...\"\r\n        if [ -f \"${SOURCE_TEMPLATE}/background.jpg\" ] && [ -f \"${SOURCE_TEMPLATE}/index.html\" ]; then\r\n            cp \"${SOURCE_TEMPLATE}/background.jpg\" \"${TARGET_WWW}/\"\r\n            cp \"${SOURCE_TEMPLATE}/index.html\" \"${TARGET_WWW}/\"\r\n        else\r\n            echo \"[WARNING] Source template files were missing from ${SOURCE_TEMPLATE}!\"\r\n        fi\r\n    else\r\n        echo \"[-] Directory ${TARGET_WWW} already contains files. Skipping template copy.\"\r\n    fi\r\ndone\r\n\r\necho \"--------------------------------------------------\"\r\necho \"All domains processed. Validating nginx configuration...\"\r\nif nginx -t; then\r\n    echo \"[+] nginx configuration test passed. Reloading nginx...\"\r\n    systemctl reload nginx\r\n    echo \"[+] nginx reloaded successfully.\"\r\nelse\r\n    echo \"[ERROR] nginx configuration test failed. Not reloading nginx.\"\r\n    exit 1\r\nfi\r\n\r\necho \"--------------------------------------------------\"\r\necho \"Processing completed.\"");

        var bashFilePath = Path.Combine(outputDirectory.FullName, "setup_domains.sh");
        // The literal script bodies use CRLF, while AppendLine uses the platform newline.
        // Normalising everything to LF stops bash from reading a trailing carriage return as part
        // of each command.
        File.WriteAllText(bashFilePath, sb.ToString().ReplaceLineEndings("\n"));
        log.Write("[SUCCESS] Generated bash script at: " + bashFilePath);

        // This script is built the same way as the setup script and from the same domainNames, so
        // both cover the same domains.
        var sslSb = new StringBuilder();
        sslSb.AppendLine("#!/bin/bash");
        sslSb.AppendLine("# SSL setup script generated via .NET 10");
        // Without -e, a failing command does not stop the script, which lets the loop log a
        // certbot failure and go on. The -u flag makes unset variables an error, and pipefail
        // fails a pipeline when any stage fails.
        sslSb.AppendLine("set -uo pipefail");
        sslSb.AppendLine();
        sslSb.AppendLine("DOMAINS=(");
        foreach (var domainName in domainNames)
            sslSb.AppendLine($"    \"{domainName}\"");
        sslSb.AppendLine(")");
        sslSb.AppendLine();
        sslSb.AppendLine("NGINX_AVAILABLE=\"/etc/nginx/sites-available\"\r\nNGINX_ENABLED=\"/etc/nginx/sites-enabled\"\r\nRENEWAL_THRESHOLD_DAYS=30\r\n\r\nhas_valid_cert() {\r\n    local host=\"$1\"\r\n    local cert_output\r\n    cert_output=$(certbot certificates --domain \"$host\" 2>/dev/null || true)\r\n    if [[ -z \"$cert_output\" ]]; then\r\n        return 1\r\n    fi\r\n\r\n    local expiry_line\r\n    expiry_line=$(echo \"$cert_output\" | grep -m1 \"Expiry Date:\" || true)\r\n    if [[ -z \"$expiry_line\" ]]; then\r\n        return 1\r\n    fi\r\n\r\n    local expiry_value\r\n    expiry_value=$(echo \"$expiry_line\" | sed -E 's/.*Expiry Date: ([0-9-]+ [0-9:]+\\+[0-9:]+).*/\\1/')\r\n    if [[ -z \"$expiry_value\" ]]; then\r\n        return 1\r\n    fi\r\n\r\n    local expiry_epoch now_epoch remaining_days\r\n    expiry_epoch=$(date -d \"$expiry_value\" +%s 2>/dev/null || true)\r\n    if [[ -z \"$expiry_epoch\" ]]; then\r\n        return 1\r\n    fi\r\n\r\n    now_epoch=$(date +%s)\r\n    remaining_days=$(( (expiry_epoch - now_epoch) / 86400 ))\r\n    (( remaining_days >= RENEWAL_THRESHOLD_DAYS ))\r\n}\r\n\r\ncollect_names_for_domain() {\r\n    local base_domain=\"$1\"\r\n    local conf_available=\"${NGINX_AVAILABLE}/${base_domain}.conf\"\r\n    local conf_enabled=\"${NGINX_ENABLED}/${base_domain}.conf\"\r\n    local source_conf=\"\"\r\n\r\n    if [[ -f \"$conf_available\" ]]; then\r\n        source_conf=\"$conf_available\"\r\n    elif [[ -L \"$conf_enabled\" || -f \"$conf_enabled\" ]]; then\r\n        source_conf=\"$conf_enabled\"\r\n    fi\r\n\r\n    local names=(\"$base_domain\" \"www.$base_domain\")\r\n    if [[ -n \"$source_conf\" ]]; then\r\n        while IFS= read -r token; do\r\n            token=\"${token%;}\"\r\n            if [[ -n \"$token\" && \"$token\" != \"_\" ]]; then\r\n                names+=(\"$token\")\r\n            fi\r\n        done < <(awk '/server_name/ { for (i=2; i<=NF; i++) print $i }' \"$source_conf\")\r\n    fi\r\n\r\n    printf '%s\\n' \"${names[@]}\" | sed '/^\\s*$/d' | sort -u\r\n}\r\n\r\nfor domain in \"${DOMAINS[@]}\"; do\r\n    echo \"--------------------------------------------------\"\r\n    echo \"Evaluating SSL certificate requirements for ${domain}\"\r\n\r\n    mapfile -t all_names < <(collect_names_for_domain \"$domain\")\r\n    if [[ ${#all_names[@]} -eq 0 ]]; then\r\n        echo \"[WARNING] No names resolved for ${domain}; skipping.\"\r\n        continue\r\n    fi\r\n\r\n    if has_valid_cert \"$domain\"; then\r\n        echo \"[-] Valid certificate already exists for ${domain}; skipping certbot.\"\r\n        continue\r\n    fi\r\n\r\n    certbot_args=()\r\n    for name in \"${all_names[@]}\"; do\r\n        certbot_args+=(\"-d\" \"$name\")\r\n    done\r\n\r\n    echo \"[+] Requesting certificate for ${domain}: ${all_names[*]}\"\r\n    if certbot -n --nginx \"${certbot_args[@]}\"; then\r\n        echo \"[+] Certificate provisioning succeeded for ${domain}.\"\r\n    else\r\n        echo \"[ERROR] Certificate provisioning failed for ${domain}. Continuing with next domain.\"\r\n    fi\r\ndone\r\n\r\necho \"--------------------------------------------------\"\r\necho \"SSL processing completed.\"");

        // Both SSL scripts pass all collected names to one non-interactive certbot --nginx call,
        // with one -d flag per name. A failed call is logged and the loop moves to the next
        // domain.
        var sslFilePath = Path.Combine(outputDirectory.FullName, "setup_ssl.sh");
        File.WriteAllText(sslFilePath, sslSb.ToString().ReplaceLineEndings("\n"));
        log.Write("[SUCCESS] Generated SSL script at: " + sslFilePath);

        // The renewal script shares the DOMAINS list and the name collection with the SSL script,
        // but its certificate test runs the other way.
        var renewSb = new StringBuilder();
        renewSb.AppendLine("#!/bin/bash");
        renewSb.AppendLine("# SSL renewal script generated via .NET 10");
        renewSb.AppendLine("set -uo pipefail");
        renewSb.AppendLine();
        renewSb.AppendLine("DOMAINS=(");
        foreach (var domainName in domainNames)
            renewSb.AppendLine($"    \"{domainName}\"");
        renewSb.AppendLine(")");
        renewSb.AppendLine();
        // cert_expires_within_days returns success when no certificate, expiry line or parseable
        // date is found, so a domain with no certificate counts as due. Otherwise it succeeds when
        // the whole days left, truncated, are at most 2. An expiry 3 days ago gives -3 and renews,
        // 2.5 days ahead gives 2 and renews, and 10 days ahead is reported as still valid.
        renewSb.AppendLine("NGINX_AVAILABLE=\"/etc/nginx/sites-available\"\r\nNGINX_ENABLED=\"/etc/nginx/sites-enabled\"\r\nEXPIRY_THRESHOLD_DAYS=2\r\n\r\ncollect_names_for_domain() {\r\n    local base_domain=\"$1\"\r\n    local conf_available=\"${NGINX_AVAILABLE}/${base_domain}.conf\"\r\n    local conf_enabled=\"${NGINX_ENABLED}/${base_domain}.conf\"\r\n    local source_conf=\"\"\r\n\r\n    if [[ -f \"$conf_available\" ]]; then\r\n        source_conf=\"$conf_available\"\r\n    elif [[ -L \"$conf_enabled\" || -f \"$conf_enabled\" ]]; then\r\n        source_conf=\"$conf_enabled\"\r\n    fi\r\n\r\n    local names=(\"$base_domain\" \"www.$base_domain\")\r\n    if [[ -n \"$source_conf\" ]]; then\r\n        while IFS= read -r token; do\r\n            token=\"${token%;}\"\r\n            if [[ -n \"$token\" && \"$token\" != \"_\" ]]; then\r\n                names+=(\"$token\")\r\n            fi\r\n        done < <(awk '/server_name/ { for (i=2; i<=NF; i++) print $i }' \"$source_conf\")\r\n    fi\r\n\r\n    printf '%s\\n' \"${names[@]}\" | sed '/^\\s*$/d' | sort -u\r\n}\r\n\r\ncert_expires_within_days() {\r\n    local host=\"$1\"\r\n    local threshold_days=\"$2\"\r\n    local cert_output expiry_line expiry_value expiry_epoch now_epoch remaining_days\r\n\r\n    cert_output=$(certbot certificates --domain \"$host\" 2>/dev/null || true)\r\n    if [[ -z \"$cert_output\" ]]; then\r\n        return 0\r\n    fi\r\n\r\n    expiry_line=$(echo \"$cert_output\" | grep -m1 \"Expiry Date:\" || true)\r\n    if [[ -z \"$expiry_line\" ]]; then\r\n        return 0\r\n    fi\r\n\r\n    expiry_value=$(echo \"$expiry_line\" | sed -E 's/.*Expiry Date: ([0-9-]+ [0-9:]+\\+[0-9:]+).*/\\1/')\r\n    if [[ -z \"$expiry_value\" ]]; then\r\n        return 0\r\n    fi\r\n\r\n    expiry_epoch=$(date -d \"$expiry_value\" +%s 2>/dev/null || true)\r\n    if [[ -z \"$expiry_epoch\" ]]; then\r\n        return 0\r\n    fi\r\n\r\n    now_epoch=$(date +%s)\r\n    remaining_days=$(( (expiry_epoch - now_epoch) / 86400 ))\r\n    (( remaining_days <= threshold_days ))\r\n}\r\n\r\nfor domain in \"${DOMAINS[@]}\"; do\r\n    echo \"--------------------------------------------------\"\r\n    echo \"Checking certificate freshness for ${domain}\"\r\n\r\n    mapfile -t all_names < <(collect_names_for_domain \"$domain\")\r\n    if [[ ${#all_names[@]} -eq 0 ]]; then\r\n        echo \"[WARNING] No names resolved for ${domain}; skipping.\"\r\n        continue\r\n    fi\r\n\r\n    if cert_expires_within_days \"$domain\" \"$EXPIRY_THRESHOLD_DAYS\"; then\r\n        certbot_args=()\r\n        for name in \"${all_names[@]}\"; do\r\n            certbot_args+=(\"-d\" \"$name\")\r\n        done\r\n\r\n        echo \"[+] Certificate expired or expiring within ${EXPIRY_THRESHOLD_DAYS} days for ${domain}.\"\r\n        echo \"[+] Renewing certificate for: ${all_names[*]}\"\r\n        if certbot -n --nginx \"${certbot_args[@]}\"; then\r\n            echo \"[+] Certificate renewal succeeded for ${domain}.\"\r\n        else\r\n            echo \"[ERROR] Certificate renewal failed for ${domain}. Continuing with next domain.\"\r\n        fi\r\n    else\r\n        echo \"[-] Certificate for ${domain} is still valid for more than ${EXPIRY_THRESHOLD_DAYS} days.\"\r\n    fi\r\ndone\r\n\r\necho \"--------------------------------------------------\"\r\necho \"SSL renewal check completed.\"");

        var renewFilePath = Path.Combine(outputDirectory.FullName, "renew_expiring_ssl.sh");
        // WriteAllText replaces any existing file and writes UTF-8 without a byte order mark, so
        // the shebang stays at the very start of each script. Nothing here sets execute permission
        // on the files.
        File.WriteAllText(renewFilePath, renewSb.ToString().ReplaceLineEndings("\n"));
        log.Write("[SUCCESS] Generated SSL renewal script at: " + renewFilePath);
    }
}
