namespace DnsClient.Console.Core;

/// <summary>
/// Origine de la racine de configuration, par ordre de priorité décroissante.
/// </summary>
public enum ConfigRootSourceEnum
{
    /// <summary>
    /// Members take implicit values 0 to 3, so inserting one renumbers the rest.
    /// </summary>
    Override,
    Environment,
    Local,
    Home
}
