using System.Text.Json;
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

/// <summary>
/// configuration persistée d'un espace (défauts, comptes, zones), dans le
/// config.json de son répertoire.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Initializers supply the defaults when a key is absent from config.json: 30 s timeout, 10 min
    /// inactivity.
    /// </summary>
    public AppDefaults Defaults { get; set; } = new();

    /// <summary>
    /// Account and zone names compare ordinally, so they are case-sensitive.
    /// </summary>
    public Dictionary<string, AccountConfig> Accounts { get; set; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, ZoneConfig> Zones { get; set; } =
        new(StringComparer.Ordinal);
}

public sealed class AppDefaults
{
    /// <summary>délai d'appel des opérations, en secondes.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>inactivité de session maximale par défaut, en minutes.</summary>
    public int SessionInactivityMinutes { get; set; } = 10;
}

public sealed class AccountConfig
{
    /// <summary>fournisseur de dns du compte.</summary>
    public DnsProviderEnum Provider { get; set; }

    public string? ClientIp { get; set; }

    public bool Sandbox { get; set; }

    /// <summary>endpoint de l'api (optionnel).</summary>
    public string? Endpoint { get; set; }
}

public sealed class ZoneConfig
{
    public string Account { get; set; } = "";

    public string Domain { get; set; } = "";
}

/// <summary>
/// persistance de config.json dans le répertoire d'un espace.
/// </summary>
public sealed class AppConfigStore
{
    public const string FileName = "config.json";

    private AppConfigStore(string directory, AppConfig config)
    {
        this.Directory = directory;
        this.Config = config;
    }

    public string Directory { get; }

    public AppConfig Config { get; }

    public string FilePath => Path.Combine(this.Directory, FileName);

    /// <summary>
    /// A missing file yields an empty configuration without creating anything, and so does a JSON
    /// `null`. Malformed JSON becomes ConfigurationError. Other I/O errors propagate unchanged.
    /// </summary>
    public static AppConfigStore Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
            return new AppConfigStore(directory, new AppConfig());
        try
        {
            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonDefaults.Files);
            return new AppConfigStore(directory, config ?? new AppConfig());
        }
        catch (JsonException e)
        {
            throw new CliException(
                ExitCodes.ConfigurationError,
                "fichier de configuration invalide (" + path + ") : " + e.Message);
        }
    }

    public void Save()
    {
        // Creates the namespace directory on first save. This is how a namespace made by
        // GetOrCreate appears on disk.
        System.IO.Directory.CreateDirectory(this.Directory);
        // Rewrites the whole file and ends it with a newline.
        File.WriteAllText(
            this.FilePath,
            JsonSerializer.Serialize(this.Config, JsonDefaults.Files) + Environment.NewLine);
    }
}
