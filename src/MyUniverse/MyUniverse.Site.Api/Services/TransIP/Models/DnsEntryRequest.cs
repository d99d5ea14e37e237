using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Request wrapper for create/update DNS entry endpoints
/// </summary>
public sealed record DnsEntryRequest(
    [property: JsonPropertyName("dnsEntry")] DnsEntry DnsEntry
);
