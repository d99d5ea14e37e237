/*
 * Wraps certificates under the sslCertificates key; without that key the list stays null.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class DomainSslCertificatesResult(
    [property: JsonPropertyName("sslCertificates")] List<DomainSslCertificate>? SslCertificates = null);
