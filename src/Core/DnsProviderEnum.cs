/*
 * DNS providers an account can target; Namecheap is the only member.
 */
namespace DnsClient.Console.Core;

public enum DnsProviderEnum
{
    Namecheap = 0
}
