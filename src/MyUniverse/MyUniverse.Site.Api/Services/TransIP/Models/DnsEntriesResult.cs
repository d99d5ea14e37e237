using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Response wrapper for listing DNS entries
/// </summary>
public sealed record DnsEntriesResult(
    [property: JsonPropertyName("dnsEntries")] List<DnsEntry>? DnsEntries = null
);
