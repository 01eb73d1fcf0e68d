namespace DnsClient.Console.Core;

/// <summary>
/// The zone-manipulation operations a strategy can cover: list, add, update and delete. The set is
/// closed; "*" stands for all of them.
/// </summary>
public static class DnsOperations
{
    /// <summary>Lists the zone's Resource Records.</summary>
    public const string List = "list";

    /// <summary>Adds one Resource Record.</summary>
    public const string Add = "add";

    /// <summary>Modifies one Resource Record.</summary>
    public const string Update = "update";

    /// <summary>Deletes one Resource Record.</summary>
    public const string Delete = "delete";

    /// <summary>All the recognized operation names.</summary>
    public static readonly string[] Known = [List, Add, Update, Delete];

    /*****************************************************************************
     * @brief   Validates and normalizes one operation name.
     * @param   operation: the operation's name, in any case.
     * @return  The operation's normalized name.
     *****************************************************************************/
    public static string Normalize(string operation)
    {
        // Trimming and lowercasing make " Add " acceptable; it is returned as "add".
        string value = operation.Trim().ToLowerInvariant();

        // The error echoes the input as typed, not the normalized form.
        if (!Known.Contains(value))
            throw new CliException(ExitCodes.UsageError, $"opération dns invalide : {operation} (attendu : {string.Join(", ", Known)}).");

        return value;
    }

    /*****************************************************************************
     * @brief   Parses a strategy's "operations" — a comma-separated list of operation names, or
     *          "*" for all the operations.
     * @param   raw: the raw value.
     * @return  The list of distinct normalized operation names, in order of first appearance.
     *****************************************************************************/
    public static List<string> ParseList(string raw)
    {
        raw = raw.Trim();

        if (raw.Length == 0)
            throw new CliException(ExitCodes.UsageError, "liste d'opérations vide.");

        // "*" is accepted only on its own. In "list,*" the "*" goes through Normalize and is
        // rejected as unknown.
        if (raw == "*")
            return ["*"];

        // Duplicates are removed after normalization, so "Add, add,ADD" gives ["add"], keeping the
        // order of first appearance.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .Select(Normalize)
                  .Distinct()
                  .ToList();
    }
}
