namespace DnsClient.Console.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Zone and Record are glob patterns. An operation of "*" matches any operation.
/// </summary>
public sealed class PolicyRule
{
    public string Zone { get; set; }
    public List<string> Operations { get; set; }
    public string Record { get; set; }

    /// <summary>
    /// Une commande matche si son opération appartient à l'ensemble,
    /// le glob de zone matche son entrée, et le glob d'enregistrement
    /// matche son enregistrement (« allow * * www » —
    /// toutes opérations, toutes zones, enregistrement www).
    /// </summary>
    public bool Matches(
        string zone,
        string operation,
        string record) =>
        GlobMatcher.IsMatch(Zone, zone)
        && Operations.Any(op => op == "*" || String.Equals(op, operation, StringComparison.OrdinalIgnoreCase))
        && GlobMatcher.IsMatch(Record, record);

    /// <summary>
    /// Identité de doublon, sensible à la casse pour la zone et le
    /// modèle d'enregistrement ; les opérations sont comparées sans casse.
    /// </summary>
    public bool SameAs(PolicyRule other) =>
        Zone      == other.Zone
        && Record == other.Record
        && OperationsKey() == other.OperationsKey();

    /// <summary>
    /// Lower-cases and then sorts ordinally, so operations "Set,get" and "GET,set" both give the
    /// key "get,set". Duplicate operations are kept.
    /// </summary>
    public string OperationsKey() =>
        String.Join(",", Operations
            .Select(operation => operation.ToLowerInvariant())
            .Order(StringComparer.Ordinal));

    /// <summary>
    /// For display only. Operations keep their stored order and case.
    /// </summary>
    public string Display() => $"{Zone}  {String.Join(",", Operations)}  {Record}";

    /// <summary>
    /// Normalise le modèle d'enregistrement d'une règle : la partie avant le
    /// premier <c>:</c> en majuscules, le reste en minuscules ; sans <c>:</c>,
    /// le modèle entier en majuscules.
    /// </summary>
    public static string NormalizeRecordPattern(string raw)
    {
        // Trims first, so outer spaces neither shift the split nor survive. For example, " txt:WWW
        // " becomes "TXT:www".
        var pattern   = raw.Trim();
        var separator = pattern.IndexOf(':');
        return separator >= 0
            ? pattern[..separator].ToUpperInvariant() + ":" + pattern[(separator + 1)..].ToLowerInvariant()
            : pattern.ToUpperInvariant();
    }
}
