namespace DnsClient.Console.Core;

/// <summary>
/// Discipline de sortie CLI : sortie attendue sur stdout, entrée d'erreur / diagnostic sur stderr.
/// </summary>
public static class Terminal
{
    /// <summary>Sortie attendue (texte).</summary>
    public static void Out(string text) => System.Console.Out.WriteLine(text);

    /// <summary>Erreur lisible.</summary>
    public static void Error(string text) => System.Console.Error.WriteLine(text);

    /// <summary>
    /// Diagnostic complémentaire (note de la commande mcp, changement de session par défaut) :
    /// préfixé par le binaire, n'altère pas la sortie utile.
    /// </summary>
    public static void Diagnostic(string message)
    {
        // Goes to stderr, not stdout, so piped or captured command output stays clean; the prefix
        // marks the line as coming from this binary.
        System.Console.Error.WriteLine("dns-client: " + message);
    }
}
