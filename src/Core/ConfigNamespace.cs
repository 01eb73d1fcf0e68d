using System.Text.RegularExpressions;

namespace DnsClient.Console.Core;

/// <summary>
/// One configuration NAMESPACE: a subdirectory of the configuration root gathering its own app-defaults
/// and accounts and zones (config.json), its own identifiers (credentials.json) and its own policies
/// (policies.json). Two namespaces are isolated from each other.
///
/// The identifiers and policies stores are loaded lazily, on first use.
/// </summary>
public sealed partial class ConfigNamespace
{
    /// <summary>
    /// The namespace used when none is specified.
    /// </summary>
    public const string DefaultName = "default";

    /// <summary>
    /// The subdirectory holding the shell's own session files: a reserved name, never a namespace — the
    /// catalogue therefore skips it when scanning the configuration root.
    /// </summary>
    public const string SessionsDirectoryName = "sessions";

    /// <summary>
    /// These stay null until Credentials or Policy is first read. A command that never needs them
    /// therefore never opens credentials.json or policies.json, and an invalid file of either kind
    /// does not fail it.
    /// </summary>
    private CredentialStore? _credentials;
    private PolicyStore? _policy;

    /// <summary>
    /// A namespace's name: an alphanumeric first character, then letters, digits, '.', '_' or '-'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex ValidNameRegex();

    /*****************************************************************************
     * @brief   Builds a namespace and loads its configuration (config.json) — the identifiers and
     *          policies stores are loaded lazily (Credentials and Policy).
     * @param   name: the namespace's name ('default', 'lab'…).
     * @param   directory: the namespace's directory, under the configuration root.
     *****************************************************************************/
    public ConfigNamespace(string name, string directory)
    {
        Name = name;
        Directory = directory;
        // config.json is loaded eagerly, so any failure from AppConfigStore.Load surfaces when the
        // namespace is constructed, not when it is first used.
        Config = AppConfigStore.Load(directory);
    }

    /// <summary>The namespace's name — the name of its configuration subdirectory.</summary>
    public string Name { get; }

    /// <summary>The namespace's directory (&lt;root&gt;/&lt;name&gt;).</summary>
    public string Directory { get; }

    /// <summary>The parsed configuration of that directory (accounts, zones, defaults).</summary>
    public AppConfigStore Config { get; }

    /// <summary>The namespace's identifiers store (credentials.json) — loaded on first use.</summary>
    public CredentialStore Credentials => _credentials ??= CredentialStore.Load(Directory);

    /// <summary>The namespace's policies store (policies.json) — loaded on first use.</summary>
    public PolicyStore Policy => _policy ??= PolicyStore.Load(Directory, Name);

    /// <summary>True for the 'default' namespace.</summary>
    public bool IsDefault => Name == DefaultName;

    /// <summary>This namespace's accounts declared in its configuration.</summary>
    public IReadOnlyDictionary<string, AccountConfig> Accounts => Config.Config.Accounts;

    /// <summary>This namespace's zones declared in its configuration.</summary>
    public IReadOnlyDictionary<string, ZoneConfig> Zones => Config.Config.Zones;

    /// <summary>This namespace's "application defaults" declared in its configuration.</summary>
    public AppDefaults Defaults => Config.Config.Defaults;

    /*****************************************************************************
     * @brief   Qualifies a plain name with this namespace's name — used wherever a plain reference
     *          would be ambiguous between several namespaces.
     * @param   name: a plain zone or account name — never already qualified.
     * @return  The qualified reference.
     *****************************************************************************/
    public string Qualify(string name) => QualifiedName.Qualify(Name, name);

    /*****************************************************************************
     * @brief   Resolves one of this namespace's accounts by its plain name.
     * @param   name: the plain name of the account, as declared in this namespace.
     * @param   referencedByZone: qualifies the error message when the account is referenced by a
     *          zone and is unknown here.
     * @return  The account.
     *****************************************************************************/
    public AccountConfig GetAccount(string name, string? referencedByZone = null)
    {
        // The lookup expects the plain name as declared in this namespace. A qualified reference
        // is not stripped here.
        if (Accounts.TryGetValue(name, out var account))
            return account;

        // The zone name is qualified with this namespace so the message says where the reference
        // came from. When no zone is given, the suffix stays empty.
        string suffix = referencedByZone == null ? "" : $" (référencé par la zone {Qualify(referencedByZone)})";
        // An unknown account is reported as a configuration error, and the message points to the
        // command that lists this namespace's accounts.
        throw new CliException(ExitCodes.ConfigurationError, $"compte inconnu dans l'espace {Name} : {name}{suffix} (voir `dns-client account list`)");
    }

    /*****************************************************************************
     * @brief   The namespace-name grammar: a letter or a digit first, then letters, digits, '.',
     *          '_' or '-'; 'sessions' is reserved (in any case).
     * @param   name: the candidate name.
     * @return  true when name is acceptable as a namespace's name.
     *****************************************************************************/
    public static bool IsValidName(string name)
        => ValidNameRegex().IsMatch(name) && !string.Equals(name, SessionsDirectoryName, StringComparison.OrdinalIgnoreCase);
}
