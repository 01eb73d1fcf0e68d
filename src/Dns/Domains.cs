using System.Text.Json;
using System.Text.Json.Serialization;
using DnsClient.Console.Core;

namespace DnsClient.Console.Core;

/// <summary>résultat de l'inventaire des domaines d'un compte.</summary>
public sealed record AccountDomainsResult(string Account, DnsProviderEnum Provider, int TotalItems, List<DomainInfo> Domains, string? Error, long DurationMs, bool TimedOut);
