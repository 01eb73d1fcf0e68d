using System.Reflection;

namespace DnsClient.Console.Core;

/// <summary>
/// le README.md du dépôt, embarqué dans l'assembly (ressource README.md) :
/// ce qu'affiche `dns-client --readme`.
/// </summary>
public static class EmbeddedReadme
{
    public static string Load()
    {
        // The resource must be named exactly "README.md". If it is missing, stream is null and the
        // StreamReader constructor throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("README.md")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
