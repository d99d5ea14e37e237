/*
 * Holds a domain name, a changed flag and its action log lines.
 */
namespace Galvaza.Shared.TransIP;
public sealed record DnsFixResult(string DomainName, bool Changed, IReadOnlyList<string> ActionLogs);
