namespace Galvaza.Shared.BackgroundService;

/// <summary>
/// Writes log lines to standard output.
/// </summary>
public sealed class ConsoleLog
{
    public void Write(string message) => Console.WriteLine(message);
}
