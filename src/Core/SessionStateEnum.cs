/*
 * Session lifecycle states; List and ToView print the lowercased name.
 */
namespace DnsClient.Console.Core;

public enum SessionStateEnum
{
    Active = 0,
    Expired = 1,
    Ended = 2
}
