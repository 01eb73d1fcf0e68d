using System.Text.Json;
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

/// <summary>
/// A namespace's identifiers store: credentials.json in its configuration directory, kept apart from
/// config.json on purpose so the configuration may travel while the identifiers do not. Saving the
/// store restricts the permissions of the file and its directory.
/// </summary>
public sealed class CredentialStore
{
    /// <summary>The namespace's identifiers store file, at the root of the namespace's directory.</summary>
    public const string FileName = "credentials.json";

    /*****************************************************************************
     * @brief   The namespace's directory, in which the identifiers store (credentials.json) is
     *          located and saved, beside the namespace's configuration (config.json).
     *****************************************************************************/
    public string Directory { get; }

    /// <summary>The account credentials, keyed by account name.</summary>
    public Dictionary<string, AccountCredential> Credentials { get; }

    /// <summary>
    /// Private so that instances come only from Load, which always pairs the store with the
    /// directory it was read from.
    /// </summary>
    private CredentialStore(string directory, Dictionary<string, AccountCredential> credentials)
    {
        Directory = directory;
        Credentials = credentials;
    }

    /// <summary>This namespace's credentials file.</summary>
    public string FilePath => Path.Combine(Directory, FileName);

    /*****************************************************************************
     * @brief   Loads a namespace's identifiers store — a namespace without any credentials file is a
     *          namespace without identifiers, not an error.
     * @param   directory: the namespace's directory, in which credentials.json is located.
     * @return  The CredentialStore.
     *****************************************************************************/
    public static CredentialStore Load(string directory)
    {
        string path = Path.Combine(directory, FileName);

        // A missing file yields an empty store. Its ordinal comparer makes account names
        // case-sensitive, so "Prod" and "prod" are distinct entries.
        if (!File.Exists(path))
            return new CredentialStore(directory, new Dictionary<string, AccountCredential>(StringComparer.Ordinal));

        try
        {
            // A file holding JSON null, or lacking the credentials property, still produces a
            // usable store: the first case is handled by the ?? below, the second by the wrapper's
            // initializer.
            var file = JsonSerializer.Deserialize<CredentialFile>(File.ReadAllText(path), JsonDefaults.Files);
            return new CredentialStore(directory, file?.Credentials ?? new Dictionary<string, AccountCredential>(StringComparer.Ordinal));
        }
        catch (JsonException e)
        {
            // Only malformed JSON becomes a configuration error. An I/O failure while reading
            // propagates unchanged.
            throw new CliException(ExitCodes.ConfigurationError, $"fichier d'identifiants invalide ({path}) : {e.Message}");
        }
    }

    /*****************************************************************************
     * @brief   Resolves one account's credential entry from this namespace's
     *          store — an account without an entry here is an error.
     * @param   name: the name of the account to resolve.
     * @return  The account's credential entry.
     *****************************************************************************/
    public AccountCredential Require(string name)
    {
        // Accounts and their credentials live in separate files and can drift apart. That is why
        // the message sends the user back to re-declaring the account.
        if (!Credentials.TryGetValue(name, out var credential))
            throw new CliException(ExitCodes.ConfigurationError, $"identifiants absents pour le compte {name} — re-déclarer le compte (`dns-client account add`).");

        return credential;
    }

    /*****************************************************************************
     * @brief   Registers (or overwrites) one account's credential entry in this
     *          namespace's store and saves the file.
     * @param   name: the name of the account the credentials belong to.
     * @param   credential: the credential entry to set.
     *****************************************************************************/
    public void Set(string name, AccountCredential credential)
    {
        // An existing entry is replaced without warning, and the whole file is rewritten.
        Credentials[name] = credential;
        Save();
    }

    /*****************************************************************************
     * @brief   Deletes one account's credential entry from this namespace's
     *          store and saves the file — a no-op when the store does not
     *          list any credential entry for the account.
     * @param   name: the name of the account whose credentials to remove.
     *****************************************************************************/
    public void Remove(string name)
    {
        // When there is no entry, the file is neither rewritten nor re-permissioned.
        if (Credentials.Remove(name))
            Save();
    }

    /*****************************************************************************
     * @brief   Saves this namespace's identifiers store to its file (credentials.json in the
     *          namespace's directory) and hardens its permissions.
     *****************************************************************************/
    public void Save()
    {
        // The namespace directory may not exist yet on the first Set. CreateDirectory does nothing
        // when it already exists.
        System.IO.Directory.CreateDirectory(Directory);
        var file = new CredentialFile { Credentials = Credentials };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonDefaults.Files) + Environment.NewLine);
        // Runs after every save, so permissions loosened by hand are restricted again on the next
        // write.
        HardenPermissions();
    }

    private void HardenPermissions()
    {
        // Unix file modes are not applied on Windows. The file keeps its inherited ACL and only a
        // diagnostic is printed.
        if (OperatingSystem.IsWindows())
        {
            Terminal.Diagnostic($"secrets écrits dans {FilePath} — restreindre l'accès à ce fichier (ACL) sous Windows.");
            return;
        }

        try
        {
            // The directory gets 0700, since the execute bit is what lets the owner traverse into
            // it. The file gets 0600.
            File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception e)
        {
            // The secrets are already on disk at this point, so a failure to change modes is
            // reported rather than failing the save.
            Terminal.Diagnostic($"impossible de durcir les permissions de {FilePath} : {e.Message}");
        }
    }

    /// <summary>
    /// The file is a single top-level object holding the map, not a bare map.
    /// </summary>
    private sealed class CredentialFile
    {
        /// <summary>The account credentials, keyed by account name.</summary>
        public Dictionary<string, AccountCredential> Credentials { get; set; } = new(StringComparer.Ordinal);
    }
}
