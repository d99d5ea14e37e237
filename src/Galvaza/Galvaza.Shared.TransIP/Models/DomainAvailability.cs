/*
 * Records bound from JSON by explicit camelCase keys; the single and batch wrappers share one
 * entry record.
 */
namespace Galvaza.Shared.TransIP;
using System.Text.Json.Serialization;

public sealed record DomainAvailability(
    [property: JsonPropertyName("domainName")] string DomainName,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("actions")] List<string>? Actions = null);

/// <summary>
/// Wraps one entry under "availability", which stays null when that key is missing.
/// </summary>
public sealed record DomainAvailabilityResult([property: JsonPropertyName("availability")] DomainAvailability? Availability = null);

public sealed record DomainAvailabilityBatchResult([property: JsonPropertyName("availability")] List<DomainAvailability>? Availability = null);
