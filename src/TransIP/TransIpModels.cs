/*
 * Exposes DNS record type names as string constants whose values match their identifiers, such as
 * A and AAAA.
 */
namespace Galvaza.Shared.TransIP;

public static class DnsRecordType
{
    public const string A = "A";
    public const string AAAA = "AAAA";
    public const string CNAME = "CNAME";
    public const string MX = "MX";
    public const string TXT = "TXT";
    public const string SRV = "SRV";
    public const string NS = "NS";
    public const string CAA = "CAA";
    public const string TLSA = "TLSA";
    public const string SSHFP = "SSHFP";
}
