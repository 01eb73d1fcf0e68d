/*
 * Outcome of a policy evaluation; ZoneCommand.Test refuses only on Deny.
 */
namespace DnsClient.Console.Core;

public enum PolicyDecisionEnum
{
    Allow = 0,
    Unknown = 1,
    Deny = 2
}
