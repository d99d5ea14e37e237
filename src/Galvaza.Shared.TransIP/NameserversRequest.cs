/*
 * Request body for nameservers; unlike NameserversResult, the list is a required constructor
 * argument.
 */
using System.Text.Json.Serialization;

namespace Galvaza.Shared.TransIP;

public sealed record class NameserversRequest(
    [property: JsonPropertyName("nameservers")] List<Nameserver> Nameservers);
