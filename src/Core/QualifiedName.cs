/*
 * Parses and formats references written as name or namespace/name, splitting on the slash.
 */
namespace DnsClient.Console.Core;

/// <summary>
/// Une référence d'entrée ou de serveur — un nom nu, ou qualifié par son
/// espace : <c>nom</c> ou <c>espace/nom</c>.
/// </summary>
public readonly record struct QualifiedName(
    string? Namespace,
    string  Name)
{
    public const char Separator = '/';

    public bool IsQualified => Namespace is not null;

    public static QualifiedName Parse(
        string reference,
        string kind)
    {
        var trimmed = reference.Trim();
        if (trimmed.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, $"{kind} vide.");
        }

        // Example: " ns/www " trims to "ns/www", the slash sits at index 2, giving namespace "ns"
        // and name "www".
        var separator = trimmed.IndexOf(Separator);
        if (separator < 0)
        {
            // A bare name leaves Namespace null, which IsQualified reports as false.
            return new QualifiedName(null, trimmed);
        }

        var ns   = trimmed[..separator];
        var name = trimmed[(separator + 1)..];
        // Rejects an empty side or a second slash, so "/a", "a/" and "a/b/c" are usage errors.
        if (ns.Length == 0 || name.Length == 0 || name.Contains(Separator))
        {
            throw new CliException(ExitCodes.UsageError, $"{kind} invalide : {reference} (forme attendue : <nom> ou <espace>/<nom>, un seul `/`).");
        }

        return new QualifiedName(ns, name);
    }

    public static string Qualify(
        string ns,
        string name) =>
        $"{ns}{Separator}{name}";

    public override string ToString() =>
        Namespace is { } ns
            ? Qualify(ns, Name)
            : Name;
}
