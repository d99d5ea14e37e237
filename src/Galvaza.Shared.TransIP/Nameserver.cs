/*
 * Holds one nameserver entry: the hostname must always be given, while the IPv4 and IPv6 addresses
 * default to null.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class Nameserver(
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("ipv4")] string? Ipv4 = null,
    [property: JsonPropertyName("ipv6")] string? Ipv6 = null);
