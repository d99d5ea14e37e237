// Example caller: lists the account's domains, writes the report, fixes DNS and writes the server scripts.
// The API address comes from TRANSIP_API_URL, the token from TRANSIP_TOKEN, the output folder from the first argument.
using Galvaza.Shared.BackgroundService;
using Galvaza.Shared.TransIP;

var token = Environment.GetEnvironmentVariable("TRANSIP_TOKEN");
if (string.IsNullOrWhiteSpace(token) || args.Length == 0)
{
    Console.Error.WriteLine("usage: TRANSIP_TOKEN=<token> dotnet run --project example -- <output folder>");
    return 1;
}

var log = new ConsoleLog();
using var client = new HttpClient().ConfigureTransIpAuth(token);

foreach (var name in await client.GetTransIpDomainNamesAsync())
    Console.WriteLine(name);

Console.WriteLine(await client.GenerateTransIpReportAsync(token, args[0], log));

foreach (var result in await client.FixAllTransIpDnsAsync(log))
    Console.WriteLine($"{result.DomainName}: changed {result.Changed}; {string.Join("; ", result.ActionLogs)}");

await TransIpScriptGenerator.RunAsync(log, args[0], token);
return 0;
