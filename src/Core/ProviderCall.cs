namespace DnsClient.Console.Core;

/// <summary>
/// Exécution d'une commande fournisseur : commande, code de statut, durée
/// et dépassement de délai.
/// </summary>
public sealed record ProviderCall(string Command, int? StatusCode, long DurationMs, bool TimedOut);
