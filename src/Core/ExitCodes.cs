/*
 * Process exit codes: low values report provider and record outcomes, while 250 to 255 report
 * usage, configuration, policy and connection failures.
 */
namespace DnsClient.Console.Core;

public static class ExitCodes
{
    public const int Success = 0;
    public const int ProviderError = 1;
    public const int RecordConflict = 2;
    public const int ConfigurationError = 250;
    public const int Timeout = 251;
    public const int UsageError = 252;
    public const int ApprovalRequired = 253;
    public const int Denied = 254;
    public const int ConnectionError = 255;
}
