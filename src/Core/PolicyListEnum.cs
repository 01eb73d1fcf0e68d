/*
 * Names the two policy rule lists, allow and deny.
 */
namespace DnsClient.Console.Core;

public enum PolicyListEnum
{
    Allow = 0,
    Deny = 1
}
