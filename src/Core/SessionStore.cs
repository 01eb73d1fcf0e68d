using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DnsClient.Console.Core;

/// <summary>
/// Sessions, persistées dans le répertoire de logs (<c>index.json</c> + un fichier journal par session).
/// Le chargement relit le disque à chaque commande ; le cycle est : <c>Load</c> → opération(s) → <c>Save</c>.
/// </summary>
public sealed class SessionStore
{
    /// <summary>Sous-répertoire du répertoire de logs abritant l'index et les fichiers de session.</summary>
    public const string DirectoryName = "sessions";

    /// <summary>Nom du fichier d'index des sessions.</summary>
    public const string IndexFileName = "index.json";

    /// <summary>Variable d'environnement désactivant les sessions.</summary>
    public const string DisableEnvironmentVariable = "DNSCLIENT_NO_SESSIONS";

    /// <summary>
    /// Désactivation in-memory, posée par <c>--no-logs</c>.
    /// </summary>
    public static bool Disabled { get; set; }

    /// <summary>Indique si la variable d'environnement de désactivation est positionnée (<c>1</c> ou <c>true</c>).</summary>
    public static bool DisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
        // Only "1" or "true" (any case) disable sessions; "0", "yes", an empty value or no
        // variable leave them on.
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit ids end up in the journal file name; this pattern limits them to 1–64 letters,
    /// digits, '_' and '-'.
    /// </summary>
    private static readonly Regex ValidIdRegex = new("^[a-zA-Z0-9_-]{1,64}$", RegexOptions.Compiled);
    private const string GeneratedIdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    public List<SessionInfo> Sessions { get; }

    private SessionStore(List<SessionInfo> sessions)
        => Sessions = sessions;

    /// <summary>Répertoire des sessions : sous-répertoire du répertoire de logs.</summary>
    public static string SessionsDirectory => Path.Combine(ConfigDirectory.LogRoot, DirectoryName);

    /// <summary>Chemin de l'index des sessions.</summary>
    public static string IndexFilePath => Path.Combine(SessionsDirectory, IndexFileName);

    /// <summary>
    /// Charge l'index des sessions. Absent ou désactivé → index vide.
    /// </summary>
    /// <exception cref="CliException">Le fichier d'index est invalide.</exception>
    public static SessionStore Load()
    {
        // While disabled, an index on disk is ignored, so lookups only see sessions created in
        // this process.
        if (Disabled || !File.Exists(IndexFilePath))
            return new SessionStore([]);

        try
        {
            var index = JsonSerializer.Deserialize<IndexFile>(
                File.ReadAllText(IndexFilePath), JsonDefaults.Files);
            // A JSON null, or no sessions property, gives an empty list. Only JsonException
            // becomes a configuration error; I/O errors propagate.
            return new SessionStore(index?.Sessions ?? []);
        }
        catch (JsonException ex)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                "index de sessions invalide (" + IndexFilePath + ") : " + ex.Message);
        }
    }

    /// <summary>Session d'un identifiant, ou <c>null</c> si absente.</summary>
    public SessionInfo? Find(string id)
        => Sessions.FirstOrDefault(s => s.Id == id);

    /// <summary>Session active (sans date de fin, inactivité inférieure au délai) la plus récente.</summary>
    public SessionInfo? FindActive(int inactivityMinutes)
    {
        var now = DateTime.UtcNow;
        return Sessions
            .Where(s => s.State(inactivityMinutes, now) == SessionStateEnum.Active)
            .OrderByDescending(s => s.LastActivityAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Résout la session d'une commande : identifiant explicite (créée s'il est inconnu), à défaut la
    /// session active la plus récente, à défaut une nouvelle session. La date de fin d'une session
    /// héritée reste la trace d'une opération passée et n'est jamais remise à zéro.
    /// </summary>
    /// <exception cref="CliException">Session explicite terminée, ou identifiant invalide.</exception>
    public SessionInfo Resolve(string? explicitId, int inactivityMinutes)
    {
        if (explicitId != null)
            return ResolveExplicit(explicitId);

        var active = FindActive(inactivityMinutes);
        // Touching the resumed session also saves the index.
        if (active != null)
        {
            Touch(active);
            return active;
        }

        // Implicit creation, so a terminal notice announces the new id.
        return Create(null, explicitStart: false);
    }

    /// <summary>
    /// Résolution d'un identifiant explicite : session inconnue → créée, terminée → erreur
    /// (« session déjà terminée »), sinon réutilisée et touchée.
    /// </summary>
    /// <exception cref="CliException">La session est terminée.</exception>
    public SessionInfo ResolveExplicit(string id)
    {
        var existing = Find(id);
        // An unknown explicit id is created, not rejected; Create still validates its format. The
        // duplicate check is skipped because Find just returned null.
        if (existing == null)
            return Create(id, explicitStart: false);
        // An ended session is never reopened under the same id.
        if (existing.EndedAt != null)
            throw new CliException(ExitCodes.UsageError,
                "la session " + id + " est terminée et ne peut pas être réutilisée — choisir un autre identifiant.");

        Touch(existing);
        return existing;
    }

    /// <summary>
    /// Crée une session avec l'identifiant donné (validé, unique) ou généré au format
    /// <c>AAAAMMJJ-HHMMSS-zzzz</c>. <paramref name="explicitStart"/> : création déclarée par l'utilisateur
    /// (<c>--session-new</c>, <c>session start</c>) — rejet si l'identifiant existe déjà, notification terminal omise.
    /// </summary>
    public SessionInfo Create(string? id, bool explicitStart)
    {
        if (id != null)
        {
            if (!ValidIdRegex.IsMatch(id))
                throw new CliException(ExitCodes.UsageError,
                    "identifiant de session invalide : " + id
                    + " (1 à 64 caractères parmi [a-zA-Z0-9_-]).");
            // Only explicit starts reject an existing id; the implicit path reaches here only
            // after Find returned null.
            if (explicitStart && Find(id) != null)
                throw new CliException(ExitCodes.UsageError, "la session " + id + " existe déjà.");
        }
        else
        {
            id = GenerateId();
        }

        var now = DateTime.UtcNow;
        var session = new SessionInfo
        {
            Id = id,
            StartedAt = now,
            LastActivityAt = now,
            JournalFile = FormattableString.Invariant($"{now.ToLocalTime():yyyyMMddHHmmss}-{id}.jsonl"),
        };
        Sessions.Add(session);
        // The index is saved before the started event is journaled, so the session stays listed
        // even if journaling fails.
        Save();

        SessionLogger.LogStarted(session, explicitStart);
        // No notice for explicit starts, nor when sessions are disabled.
        if (!explicitStart && !Disabled)
            Terminal.Diagnostic("nouvelle session créée : " + session.Id);
        return session;
    }

    /// <summary>
    /// Met <c>LastActivityAt</c> de la session à l'instant courant et sauvegarde l'index.
    /// </summary>
    public void Touch(SessionInfo session)
    {
        session.LastActivityAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>Termine une session : date de fin à l'instant courant.</summary>
    public void End(SessionInfo session)
    {
        session.EndedAt = DateTime.UtcNow;
        // LastActivityAt is aligned on EndedAt, so an ended session's last activity is its end.
        session.LastActivityAt = session.EndedAt.Value;
        Save();
        SessionLogger.LogEnded(session);
    }

    /// <summary>Sauvegarde l'index. Sans effet sur le disque si la journalisation est <see cref="Disabled">désactivée</see> (mémoire-seule).</summary>
    public void Save()
    {
        // When disabled, Sessions changes stay in memory only.
        if (Disabled)
            return;

        Directory.CreateDirectory(SessionsDirectory);
        var index = new IndexFile { Sessions = Sessions };
        File.WriteAllText(IndexFilePath, JsonSerializer.Serialize(index, JsonDefaults.Files) + Environment.NewLine);
    }

    private string GenerateId()
    {
        string id;
        do
        {
            // Four characters from 36 give 36^4 = 1,679,616 suffixes per second of timestamp.
            var suffix = new string(Enumerable.Range(0, 4)
                .Select(_ => GeneratedIdAlphabet[Random.Shared.Next(GeneratedIdAlphabet.Length)]).ToArray());
            // The generated id uses UTC, while the journal name prefix uses local time.
            id = FormattableString.Invariant($"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{suffix}");
        }
        while (Find(id) != null);
        return id;
    }

    private sealed class IndexFile
    {
        public List<SessionInfo> Sessions { get; set; } = [];
    }
}
