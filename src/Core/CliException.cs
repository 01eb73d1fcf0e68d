namespace DnsClient.Console.Core;

/// <summary>
/// erreur portée jusqu'à Program.Main : son message est affiché en
/// diagnostic et son code devient le code de sortie du processus.
/// </summary>
public sealed class CliException : Exception
{
    public CliException(int exitCode, string message) : base(message) => this.ExitCode = exitCode;

    public int ExitCode { get; }
}
