/*
 * Wraps the domains array; a missing key leaves Domains null, not empty.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class DomainsResult(
    [property: JsonPropertyName("domains")] List<DomainItem>? Domains = null);
