namespace DnsClient.Console.Core;

/// <summary>
/// Canonical record types, culture-invariant on input — provider conventions resolved at the boundary.
/// </summary>
public static class DnsRecordTypes
{
    /*****************************************************************************
     * @brief   Validates and normalizes one record type.
     * @param   type: the record type, in any case.
     * @return  The record type's normalized name.
     *****************************************************************************/
    public static string Normalize(string type)
    {
        // Trim plus invariant upper-casing makes " mx " and "Mx" both match "MX", whatever the
        // current culture's casing rules are.
        string value = type.Trim().ToUpperInvariant();

        // The message quotes the input as the user typed it, not the trimmed, upper-cased form.
        if (!Known.Contains(value))
            throw new CliException(ExitCodes.UsageError, $"type d'entrée dns invalide : {type} (attendu : {string.Join(", ", Known)}).");

        return value;
    }

    /// <summary>The recognized record types.</summary>
    public static readonly string[] Known = ["A", "AAAA", "ALIAS", "CAA", "CNAME", "MX", "MXE", "NS", "TXT", "URL", "URL301", "FRAME"];
}
