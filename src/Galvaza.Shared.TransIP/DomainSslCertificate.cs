/*
 * Maps one SSL certificate JSON object by camelCase names; every field may be missing and then
 * stays null, and the expiration date stays an unparsed string.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class DomainSslCertificate(
    [property: JsonPropertyName("certificateId")] long? CertificateId = null,
    [property: JsonPropertyName("commonName")] string? CommonName = null,
    [property: JsonPropertyName("expirationDate")] string? ExpirationDate = null,
    [property: JsonPropertyName("status")] string? Status = null);
