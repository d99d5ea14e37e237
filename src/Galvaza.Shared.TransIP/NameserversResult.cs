/*
 * Reads the nameservers array from JSON; a missing key leaves the list null.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class NameserversResult(
    [property: JsonPropertyName("nameservers")] List<Nameserver>? Nameservers = null);
