/*
 * Kinds of session log event: start, end, operation and account domains.
 */
namespace DnsClient.Console.Core;

public enum SessionEventTypeEnum
{
    SessionStarted = 0,
    SessionEnded = 1,
    Operation = 2,
    AccountDomains = 3
}
