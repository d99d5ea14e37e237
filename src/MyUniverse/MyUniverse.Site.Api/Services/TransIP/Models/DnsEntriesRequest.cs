using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Request wrapper for batch DNS entry operations
/// </summary>
public sealed record DnsEntriesRequest(
    [property: JsonPropertyName("dnsEntries")] List<DnsEntry> DnsEntries
);
