/*
 * Full domain record for JSON binding: only Name is required, and every other field defaults to
 * null when its key is missing.
 */
namespace Galvaza.Shared.TransIP;
using System.Text.Json.Serialization;

/// <summary>
/// Unlike DomainItem, it adds AuthCode and Nameservers; each attribute fixes the JSON key, so
/// renaming a property leaves its key unchanged.
/// </summary>
public sealed record DomainDetails(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("registrationDate")] string? RegistrationDate = null,
    [property: JsonPropertyName("expirationDate")] string? ExpirationDate = null,
    [property: JsonPropertyName("authCode")] string? AuthCode = null,
    [property: JsonPropertyName("isLocked")] bool? IsLocked = null,
    [property: JsonPropertyName("isIsAos")] bool? IsIsAos = null,
    [property: JsonPropertyName("hasOathtoken")] bool? HasOathtoken = null,
    [property: JsonPropertyName("nameservers")] List<Nameserver>? Nameservers = null);
