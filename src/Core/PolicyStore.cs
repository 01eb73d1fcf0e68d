/*
 * Loads, edits and saves one namespace's allow and deny lists, kept as JSON in a policies.json
 * file under a directory. Load yields empty lists when the file is absent and turns malformed JSON
 * into a configuration error. Add and Remove change the in-memory lists and call Save only when
 * something changed, rewriting the whole file from those lists.
 */
namespace DnsClient.Console.Core;

using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// La politique d'un espace de noms — son fichier <c>policies.json</c> dans
/// le dossier donné.
/// </summary>
public sealed class PolicyStore
{
    public const string FileName = "policies.json";

    public string Directory { get; }

    public string Namespace { get; }

    public List<PolicyRule> Allow { get; }

    public List<PolicyRule> Deny { get; }

    private PolicyStore(
        string            directory,
        string            ns,
        List<PolicyRule>  allow,
        List<PolicyRule>  deny)
    {
        Directory = directory;
        Namespace = ns;
        Allow     = allow;
        Deny      = deny;
    }

    public string FilePath => Path.Combine(Directory, FileName);

    /// <summary>Qualifie une entrée de politique dans l'espace actif.</summary>
    public string Qualify(string zone) => QualifiedName.Qualify(Namespace, zone);

    public static PolicyStore Load(
        string directory,
        string ns)
    {
        var file = Path.Combine(directory, FileName);
        if (!File.Exists(file))
        {
            // A missing file is not an error: the store starts empty and the file is created on
            // the first Save.
            return new PolicyStore(directory, ns, [], []);
        }

        try
        {
            var content = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(file), JsonDefaults.Files);
            // A file holding JSON null gives null content, and an explicit null list gives a null
            // property, so both cases fall back to empty lists.
            return new PolicyStore(directory, ns, content?.Allow ?? [], content?.Deny ?? []);
        }
        catch (JsonException error)
        {
            // Only JsonException is converted here; errors reading the file propagate unchanged.
            throw new CliException(ExitCodes.ConfigurationError, $"fichier de politique invalide ({file}) : {error.Message}");
        }
    }

    public void Add(
        PolicyRule     rule,
        PolicyListEnum list)
    {
        if (rule.Zone.Length == 0 || rule.Record.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, "règle refusée : zone et motif d'entrée sont requis.");
        }

        // The universal allow is rejected only when Operations is exactly the single entry "*", so
        // ["*","add"] with zone and record "*" still passes.
        if (list == PolicyListEnum.Allow
            && rule.Zone == "*"
            && rule.Record == "*"
            && rule.Operations is ["*"])
        {
            throw new CliException(ExitCodes.UsageError, "règle refusée : une autorisation universelle (* * *) viderait la politique de son sens.");
        }
        var target      = ListFor(list);
        var listName    = list.ToString().ToLowerInvariant();
        var other       = list == PolicyListEnum.Allow ? Deny : Allow;
        var otherName   = list == PolicyListEnum.Allow ? "deny" : "allow";
        // A rule already in the opposite list is an error rather than being moved, so one rule
        // cannot sit in both lists.
        if (other.Any(rule.SameAs))
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"la règle figure déjà dans la liste {otherName} — retirer d'abord avec `dns-client policy remove {Qualify(rule.Zone)} \"{String.Join(",", rule.Operations)}\" \"{rule.Record}\"`.");
        }
        // A duplicate in the same list is reported and ignored, leaving the file untouched.
        if (target.Any(rule.SameAs))
        {
            Terminal.Diagnostic($"règle déjà présente dans la liste {listName} (espace {Namespace}) : {rule.Display()}");
            return;
        }

        target.Add(rule);
        Save();
        Terminal.Diagnostic($"règle ajoutée à la liste {listName} (espace {Namespace}) : {rule.Display()}");
    }

    public void Remove(
        PolicyRule rule)
    {
        // Both RemoveAll calls always run because + evaluates both operands, so the rule leaves
        // whichever list holds it, and Save runs only if something was removed.
        if (Allow.RemoveAll(rule.SameAs) + Deny.RemoveAll(rule.SameAs) == 0)
        {
            Terminal.Diagnostic($"règle absente de la politique (espace {Namespace}) : {rule.Display()}");
            return;
        }

        Save();
        Terminal.Diagnostic($"règle retirée (espace {Namespace}) : {rule.Display()}");
    }

    public List<PolicyRule> ListFor(
        PolicyListEnum list) =>
        list == PolicyListEnum.Allow ? Allow : Deny;

    /// <summary>Persiste la politique dans son fichier.</summary>
    public void Save()
    {
        // Creating the directory first lets the first save into a new namespace folder succeed.
        System.IO.Directory.CreateDirectory(Directory);
        var content = new PolicyFile { Allow = Allow, Deny = Deny };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(content, JsonDefaults.Files) + Environment.NewLine);
    }

    private sealed class PolicyFile
    {
        public List<PolicyRule> Allow { get; set; } = [];
        public List<PolicyRule> Deny  { get; set; } = [];
    }
}
