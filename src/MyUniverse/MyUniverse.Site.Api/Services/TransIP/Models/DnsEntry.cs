using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

/// <summary>
/// Represents a DNS entry (record) from TransIP API
/// </summary>
public sealed record DnsEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("expire")] int Expire,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("content")] string Content
);
