/*
 * Wraps one DomainDetails under the "domain" key, which stays null when missing.
 */
namespace Galvaza.Shared.TransIP;
using System.Text.Json.Serialization;

public sealed record DomainResult([property: JsonPropertyName("domain")] DomainDetails? Domain = null);
