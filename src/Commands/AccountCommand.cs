/*
 * Implements the account subcommands, which keep DNS provider accounts in the configuration
 * catalog and list an account's domains. Run picks the subcommand from the first argument and,
 * when an explicit session id is given, checks it in the session store before add, remove or list
 * runs. Add validates its options, reads the API key from stdin, then writes the account's
 * settings to the namespace configuration and its secrets to the credential store under the same
 * bare name. Domains resolves the account, its credentials and a session, calls the provider, and
 * logs each outcome to the session before returning a matching exit code.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

using DnsClient.Console.Core;

namespace DnsClient.Console.Commands;

/// <summary>
/// <c>account add|remove|list|domains</c> — gestion des comptes du fournisseur DNS (Namecheap).
/// Configuration et identifiants sont stockés dans l'espace de nommage (<see cref="ConfigNamespace"/>).
/// </summary>
public static class AccountCommand
{
    /// <summary>
    /// The first argument picks the subcommand and the remaining arguments go to its handler; an
    /// empty list or an unrecognized subcommand ends in a usage error.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog, string? sessionId)
    {
        if (args.Count == 0)
            throw new CliException(ExitCodes.UsageError,
                "sous-commande account manquante (add, remove, list, domains).");

        var subcommand = args[0];
        var rest = args.Skip(1).ToList();
        // Domains resolves the session itself because it needs the session for logging, so it is
        // skipped here. For the other subcommands an explicit id is checked now: an ended session
        // throws, and an unknown id is validated and created.
        if (sessionId != null && subcommand != "domains")
            SessionStore.Load().ResolveExplicit(sessionId);

        return subcommand switch
        {
            "add" => Add(catalog, rest),
            "remove" => Remove(catalog, rest),
            "list" => List(catalog, rest.Contains("--json")),
            "domains" => Domains(catalog, sessionId, rest),
            _ => throw new CliException(ExitCodes.UsageError, "sous-commande account inconnue : " + subcommand),
        };
    }

    /// <summary>
    /// Options may appear in any order; the only positional argument is the account name, and the
    /// API key never comes from an argument.
    /// </summary>
    private static int Add(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        string? name = null;
        string? provider = null;
        string? apiUser = null;
        string? userName = null;
        string? clientIp = null;
        string? endpoint = null;
        var apiKeyStdin = false;
        var sandbox = false;

        // NextValue advances i by reference, so an option's value is consumed and never read as
        // the positional name.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--provider": provider = NextValue(args, ref i, "--provider"); break;
                case "--api-user": apiUser = NextValue(args, ref i, "--api-user"); break;
                case "--api-key-stdin": apiKeyStdin = true; break;
                case "--user-name": userName = NextValue(args, ref i, "--user-name"); break;
                case "--client-ip": clientIp = NextValue(args, ref i, "--client-ip"); break;
                case "--sandbox": sandbox = true; break;
                case "--endpoint": endpoint = NextValue(args, ref i, "--endpoint"); break;
                default:
                    // Only the first non-option token becomes the name; `add a b` fails on `b`,
                    // and so does any unknown option.
                    if (name == null && !args[i].StartsWith('-'))
                        name = args[i];
                    else
                        throw new CliException(ExitCodes.UsageError,
                            "argument inconnu pour account add : " + args[i]);
                    break;
            }
        }

        // `--api-key-stdin` is only a flag here; the key itself is read later, after every other
        // check has passed.
        if (name == null || apiUser == null || !apiKeyStdin)
            throw new CliException(ExitCodes.UsageError,
                "usage : account add <nom>|<espace>/<nom> --provider namecheap --client-ip <ipv4>\n" +
                "                    --api-user <utilisateur> --api-key-stdin\n" +
                "                    [--user-name <compte>] [--sandbox] [--endpoint <url>]");

        var providerEnum = ParseProvider(provider);
        if (clientIp == null)
            throw new CliException(ExitCodes.UsageError,
                "option --client-ip requise pour namecheap (ip IPv4 whitelistée dans le panneau api du compte).");
        // Only IPv4 is accepted: `::1` parses as an address but has the InterNetworkV6 family, so
        // it is rejected.
        if (!IPAddress.TryParse(clientIp, out var clientIpAddress) ||
            clientIpAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new CliException(ExitCodes.UsageError, "valeur de --client-ip invalide : " + clientIp + " (ipv4 attendue).");
        if (endpoint != null && (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri)
                                 || endpointUri.Scheme is not ("http" or "https")))
            throw new CliException(ExitCodes.UsageError, "valeur de --endpoint invalide : " + endpoint + " (url http/https attendue).");

        // A usage error raised above stops the command before anything is read from stdin.
        var apiKey = ReadSecretFromStdin("clé d'api");

        // Returns the target namespace and the bare account name; the qualified name built from
        // them is used only in messages.
        var (ns, accountName) = catalog.ResolveAccountForWrite(name);
        var qualifiedName = ns.Qualify(accountName);

        // An account that already exists is overwritten; the command only emits a notice on
        // stderr.
        if (ns.Accounts.ContainsKey(accountName))
            Terminal.Diagnostic("le compte " + qualifiedName + " existe déjà — déclaration et identifiants remplacés.");

        ns.Config.Config.Accounts[accountName] = new AccountConfig
        {
            Provider = providerEnum,
            ClientIp = clientIp,
            Sandbox = sandbox,
            Endpoint = endpoint,
        };
        // The configuration is saved first, then the credentials are stored under the same bare
        // account name.
        ns.Config.Save();
        ns.Credentials.Set(accountName,
            new AccountCredential { ApiUser = apiUser, ApiKey = apiKey, UserName = userName });

        var sandboxSuffix = sandbox ? ", sandbox" : "";
        Terminal.Diagnostic($"compte enregistré : {qualifiedName} ({ProviderLabel(providerEnum)}"
            + sandboxSuffix + $", api-user : {apiUser}) [{ns.Directory}]");
        return ExitCodes.Success;
    }

    /// <summary>Fournisseur d'une option <c>--provider</c> : seul Namecheap est supporté (valeur par défaut).</summary>
    internal static DnsProviderEnum ParseProvider(string? provider) => provider switch
    {
        null or "namecheap" => DnsProviderEnum.Namecheap,
        _ => throw new CliException(ExitCodes.UsageError,
            "valeur de --provider invalide : " + provider + " (namecheap)."),
    };

    /// <summary>
    /// Namecheap becomes `namecheap`.
    /// </summary>
    internal static string ProviderLabel(DnsProviderEnum provider) => provider.ToString().ToLowerInvariant();

    /// <summary>
    /// Removing an unknown account is not an error: the command reports it and exits with success.
    /// </summary>
    private static int Remove(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
            throw new CliException(ExitCodes.UsageError, "usage : account remove <nom>|<espace>/<nom>");

        var resolved = catalog.TryResolveAccount(args[0]);
        if (resolved == null)
        {
            Terminal.Diagnostic("compte inconnu : " + args[0] + " — rien à supprimer.");
            return ExitCodes.Success;
        }
        var (ns, name) = resolved.Value;

        // Zones of the same namespace that point at this account block the removal; they are
        // sorted ordinally so the error message is stable.
        var references = ns.Zones
            .Where(z => z.Value.Account == name)
            .Select(z => ns.Qualify(z.Key))
            .OrderBy(z => z, StringComparer.Ordinal).ToList();
        if (references.Count > 0)
            throw new CliException(ExitCodes.UsageError,
                $"le compte {ns.Qualify(name)} est référencé par la ou les zones : {string.Join(", ", references)}" +
                " — retirer d'abord ces zones (`dns-client zone remove`).");

        // The account is dropped from both the configuration and the credential store before the
        // configuration is saved.
        ns.Config.Config.Accounts.Remove(name);
        ns.Credentials.Remove(name);
        ns.Config.Save();

        Terminal.Diagnostic("compte supprimé : " + ns.Qualify(name));
        return ExitCodes.Success;
    }

    /// <summary>
    /// JSON mode writes one object that maps each qualified name to its configuration. Text mode
    /// writes the configuration root to stderr and one line per account to stdout, including the
    /// number of zones that reference it.
    /// </summary>
    private static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            Terminal.Out(JsonSerializer.Serialize(
                catalog.AllAccounts().ToDictionary(e => e.Namespace.Qualify(e.Name), e => e.Account, StringComparer.Ordinal),
                JsonDefaults.Output));
            return ExitCodes.Success;
        }

        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        var any = false;
        foreach (var (ns, name, config) in catalog.AllAccounts())
        {
            any = true;
            var sandbox = config.Sandbox ? ", sandbox" : "";
            var zones = ns.Zones.Count(z => z.Value.Account == name);
            Terminal.Out($"{ns.Qualify(name)}  [{ProviderLabel(config.Provider)}{sandbox}, client-ip : {config.ClientIp}, zones : {zones}]");
        }
        if (!any)
            Terminal.Out("(aucun compte déclaré)");
        return ExitCodes.Success;
    }

    private static int Domains(ConfigCatalog catalog, string? sessionId, IReadOnlyList<string> args)
    {
        var json = false;
        string? accountName = null;
        // Uses the same positional rule as Add: a second name or any option other than `--json` is
        // a usage error.
        foreach (var arg in args)
        {
            if (arg == "--json")
                json = true;
            else if (accountName == null && !arg.StartsWith('-'))
                accountName = arg;
            else
                throw new CliException(ExitCodes.UsageError,
                    "argument inconnu pour account domains : " + arg);
        }

        if (accountName == null)
            throw new CliException(ExitCodes.UsageError, "usage : account domains <nom>|<espace>/<nom> [--json]");

        var (ns, name) = catalog.ResolveAccount(accountName);
        var qualified = ns.Qualify(name);
        var account = ns.Accounts[name];
        var credential = ns.Credentials.Require(name);
        var store = SessionStore.Load();
        // An explicit id is reused or created. Otherwise the most recent active session is used,
        // judged against the global inactivity limit in minutes, and a new one is created when
        // none is active.
        var session = store.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);

        if (!json)
        {
            // The header is written only in text mode.
            Terminal.Diagnostic(
                $"compte : {qualified} ({ProviderLabel(account.Provider)}) → {NamecheapDns.Endpoint(account)}");
        }

        // The elapsed time is read whenever a log entry or result is produced, so it covers the
        // provider call plus the work done before that point.
        var stopwatch = Stopwatch.StartNew();
        var snapshot = DnsRunner.GetDomains(qualified, account, credential,
            TimeSpan.FromSeconds(ns.Defaults.TimeoutSeconds));

        // There are three outcomes: timeout, provider errors, or success. Each one logs to the
        // session and then touches it, so its last activity reflects this call. In JSON mode a
        // result object is printed even on failure.
        if (snapshot.TimedOut)
        {
            Log(session, qualified, account.Provider, null, snapshot, null, stopwatch, timedOut: true);
            store.Touch(session);
            Terminal.Diagnostic("aucune réponse du fournisseur — délai dépassé.");
            EmitJson(json, qualified, account, snapshot, null, stopwatch.ElapsedMilliseconds, true);
            return ExitCodes.Timeout;
        }

        if (snapshot.Errors.Count > 0)
        {
            // Errors are joined with ` ; `, so the errors `A` and `B` are logged as `A ; B`.
            var error = string.Join(" ; ", snapshot.Errors);
            Log(session, qualified, account.Provider, null, snapshot, error, stopwatch);
            store.Touch(session);
            foreach (var message in snapshot.Errors)
                Terminal.Diagnostic("erreur du fournisseur : " + message);
            EmitJson(json, qualified, account, snapshot, error, stopwatch.ElapsedMilliseconds, false);
            return ExitCodes.ProviderError;
        }

        // A domain count is logged only on success; both failure paths pass null.
        Log(session, qualified, account.Provider, snapshot.Domains.Count, snapshot, null, stopwatch);
        store.Touch(session);
        Terminal.Diagnostic($"{snapshot.Domains.Count} domaine(s) accessible(s) ({snapshot.Calls.Count} page(s), {stopwatch.ElapsedMilliseconds} ms)");

        if (json)
        {
            EmitJson(json, qualified, account, snapshot, null, stopwatch.ElapsedMilliseconds, false);
        }
        else
        {
            if (snapshot.Domains.Count == 0)
                Terminal.Out("(aucun domaine)");
            // Domains are printed sorted ordinally by name.
            foreach (var domain in snapshot.Domains.OrderBy(d => d.Name, StringComparer.Ordinal))
                Terminal.Out(domain.Display());
        }
        return ExitCodes.Success;
    }

    /// <summary>
    /// This does nothing unless JSON output is requested, which lets every branch of Domains call
    /// it unconditionally.
    /// </summary>
    private static void EmitJson(bool json, string account, AccountConfig config, DomainsSnapshot snapshot,
        string? error, long durationMs, bool timedOut)
    {
        if (!json)
            return;
        Terminal.Out(JsonSerializer.Serialize(
            new AccountDomainsResult(account, config.Provider, snapshot.TotalItems, snapshot.Domains, error,
                durationMs, timedOut),
            JsonDefaults.Output));
    }

    /// <summary>
    /// Lit un secret sur stdin intégral (sans BOM ni fin de ligne finale) : sa source est
    /// stdin — jamais un argument de ligne de commande, jamais de fichier de configuration, jamais de
    /// variable d'environnement.
    /// </summary>
    internal static string ReadSecretFromStdin(string label)
    {
        // An interactive terminal is refused, so the secret has to be piped in.
        if (!System.Console.IsInputRedirected)
            throw new CliException(ExitCodes.UsageError, label +
                " attendue sur l'entrée standard (ex. `echo … | dns-client account add …`).");

        var value = System.Console.In.ReadToEnd().TrimStart('\uFEFF').TrimEnd('\r', '\n');
        if (value.Length == 0)
            throw new CliException(ExitCodes.UsageError, label + " vide reçue sur stdin.");
        return value;
    }

    /// <summary>
    /// With args `["--api-user"]` and index 0, `1 &gt;= 1` throws. Otherwise index is incremented,
    /// so the caller's loop skips the value.
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        return args[++index];
    }

    /// <summary>Journalise un événement account-domains dans la session.</summary>
    private static void Log(SessionInfo session, string account, DnsProviderEnum provider, int? domainCount,
        DomainsSnapshot snapshot, string? error, Stopwatch stopwatch, bool timedOut = false)
        => SessionLogger.LogAccountDomains(session, account, provider, domainCount, snapshot.Calls, error,
            stopwatch.ElapsedMilliseconds, timedOut);
}
