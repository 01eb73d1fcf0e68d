/*
 * Implements the zone subcommands over the configuration catalog. Run checks an explicit session
 * id against the session store before add, remove and list, while test resolves the session
 * itself. Add and remove edit the zones table of one namespace's configuration and save it, and
 * list reads zones from every namespace through the catalog. Test resolves a zone and its account,
 * evaluates the namespace policy for listing all records, and fetches the hosts through DnsRunner
 * with the namespace timeout. It logs every outcome to the session through LogTest and maps deny,
 * timeout and provider errors to their exit codes.
 */
using System.Diagnostics;
using System.Text.Json;
using DnsClient.Console.Core;

namespace DnsClient.Console.Commands;

public static class ZoneCommand
{
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog, string? sessionId)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande zone manquante (add, remove, list, test).");
        }
        var sub = args[0];
        var rest = args.Skip(1).ToList();
        // The return value of ResolveExplicit is dropped. Test is excluded because it hands the
        // same id to SessionStore.Resolve.
        if (sessionId is not null && sub != "test")
        {
            SessionStore.Load().ResolveExplicit(sessionId);
        }
        return sub switch
        {
            "add" => Add(catalog, rest),
            "remove" => Remove(catalog, rest),
            "list" => List(catalog, rest.Contains("--json")),
            "test" => Test(catalog, sessionId, rest),
            _ => throw new CliException(ExitCodes.UsageError, "sous-commande zone inconnue : " + sub)
        };
    }

    static int Add(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        string? name = null, account = null, domain = null;
        // Options may come in any order. The first argument not starting with '-' is the zone
        // name, and a second positional argument or any unknown option is a usage error. A
        // repeated option keeps its last value.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--account":
                    account = NextValue(args, ref i, "--account");
                    break;
                case "--domain":
                    // The domain is normalized before use, so " Example.COM. " becomes
                    // "example.com".
                    domain = NextValue(args, ref i, "--domain").Trim().TrimEnd('.').ToLowerInvariant();
                    break;
                default:
                    if (name is null && !args[i].StartsWith('-'))
                    {
                        name = args[i];
                    }
                    else
                    {
                        throw new CliException(ExitCodes.UsageError, "argument inconnu pour zone add : " + args[i]);
                    }
                    break;
            }
        }
        // All three values are required, and the name may be namespace-qualified.
        if (name is null || account is null || domain is null)
        {
            throw new CliException(
                ExitCodes.UsageError,
                "usage : zone add <nom>|<espace>/<nom> --account <compte> --domain <domaine>");
        }

        var resolved = catalog.TryResolveAccount(account);
        if (resolved is null)
        {
            // The error lists every declared account in qualified form, or points to account add
            // when none exist.
            var declared = catalog.AllAccounts().Select(entry => entry.Namespace.Qualify(entry.Name)).ToList();
            var detail = declared.Count == 0
                ? "aucun compte déclaré — déclarer d'abord avec `dns-client account add`"
                : "comptes déclarés : " + string.Join(", ", declared);
            throw new CliException(ExitCodes.UsageError, $"compte inconnu : {account} ({detail}).");
        }
        var (accountNamespace, accountName) = resolved.Value;

        // `zone add` n'écrit que dans l'espace local : une zone qualifiée vers un autre espace est
        // une contradiction pour la commande d'écriture. La cible de lecture (`zone test`, etc.)
        // reste libre d'atteindre n'importe quel espace.
        var zoneRef = QualifiedName.Parse(name, "nom de zone");
        // An unqualified name, or one qualified with the account's own namespace, is accepted, and
        // only the bare name is stored.
        if (zoneRef.IsQualified && zoneRef.Namespace != accountNamespace.Name)
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"une zone est déclarée dans l'espace de son compte ({accountNamespace.Name}) — écrire `{accountNamespace.Qualify(zoneRef.Name)}` ou omettre l'espace.");
        }
        var zoneName = zoneRef.Name;
        // The return value is unused; the call runs on the normalized domain before anything is
        // saved.
        NamecheapDns.SplitDomain(domain);

        var qualified = accountNamespace.Qualify(zoneName);
        // An existing zone with the same name is overwritten, and this is only noted as a
        // diagnostic.
        if (accountNamespace.Zones.ContainsKey(zoneName))
        {
            Terminal.Diagnostic("la zone " + qualified + " existe déjà — déclaration remplacée.");
        }
        // The zone is written into the account's namespace with the bare account name, and Save
        // persists that namespace's configuration.
        accountNamespace.Config.Config.Zones[zoneName] = new ZoneConfig { Account = accountName, Domain = domain };
        accountNamespace.Config.Save();
        Terminal.Diagnostic($"zone enregistrée : {qualified} → {domain} (compte : {accountName}) [{accountNamespace.Directory}]");
        return ExitCodes.Success;
    }

    static int Remove(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : zone remove <nom>|<espace>/<nom>");
        }
        // Removing an unknown zone is not an error and exits with Success.
        var resolved = catalog.TryResolveZone(args[0]);
        if (resolved is null)
        {
            Terminal.Diagnostic("zone inconnue : " + args[0] + " — rien à supprimer.");
            return ExitCodes.Success;
        }
        var (zoneNamespace, zoneName) = resolved.Value;
        // Only the namespace that the catalog resolves the name to is modified.
        zoneNamespace.Config.Config.Zones.Remove(zoneName);
        zoneNamespace.Config.Save();
        Terminal.Diagnostic("zone supprimée : " + zoneNamespace.Qualify(zoneName));
        return ExitCodes.Success;
    }

    static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            // JSON output is one flat object keyed by qualified zone name, with ordinal key
            // comparison.
            var flat = catalog.AllZones()
                .ToDictionary(entry => entry.Namespace.Qualify(entry.Name), entry => entry.Zone, StringComparer.Ordinal);
            Terminal.Out(JsonSerializer.Serialize(flat, JsonDefaults.Output));
            return ExitCodes.Success;
        }
        // The configuration root and its source label are emitted as a diagnostic before the text
        // listing.
        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        var any = false;
        foreach (var (zoneNamespace, name, zone) in catalog.AllZones())
        {
            any = true;
            // The account is looked up only in the zone's own namespace. A missing account is
            // reported inline instead of failing the listing.
            if (zoneNamespace.Accounts.TryGetValue(zone.Account, out var accountConfig))
            {
                var sandbox = accountConfig.Sandbox ? ", sandbox" : "";
                Terminal.Out($"{zoneNamespace.Qualify(name)}  {zone.Domain}  [compte : {zone.Account} ({AccountCommand.ProviderLabel(accountConfig.Provider)}{sandbox})]");
            }
            else
            {
                Terminal.Out($"{zoneNamespace.Qualify(name)}  {zone.Domain}  [compte introuvable dans l'espace {zoneNamespace.Name} : {zone.Account}]");
            }
        }
        if (!any)
        {
            Terminal.Out("(aucune zone déclarée)");
        }
        return ExitCodes.Success;
    }

    /// <summary>
    /// `zone test` — opération de lecture. Cible de lecture : n'importe quel espace (zone qualifiée
    /// par préfixe ou non qualifiée, résolue depuis la racine d'installation). Le compte résolu
    /// relève de l'espace de la zone.
    /// </summary>
    static int Test(ConfigCatalog catalog, string? sessionId, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : zone test <nom>|<espace>/<nom>");
        }
        var (zoneNamespace, zoneName) = catalog.ResolveZone(args[0]);
        var qualified = zoneNamespace.Qualify(zoneName);
        var zone = zoneNamespace.Zones[zoneName];
        var account = zoneNamespace.GetAccount(zone.Account, zoneName);
        // The policy is checked for action list on target *, the same pair that LogTest records,
        // before any credential is required or any provider call is made.
        var evaluation = PolicyEvaluator.Evaluate(zoneNamespace.Policy, zoneName, "list", "*");
        var sessionStore = SessionStore.Load();
        // The session is resolved before the policy decision so that a denied test is logged as
        // well.
        var session = sessionStore.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);

        if (evaluation.Decision == PolicyDecisionEnum.Deny)
        {
            // A denied test is logged with no calls, zero duration and no records. It is then
            // reported with the Denied exit code and the matched rule.
            LogTest(session, qualified, account.Provider, zone.Domain, [], null, 0, false, evaluation, sessionStore);
            throw new CliException(
                ExitCodes.Denied,
                $"test refusé par la politique (deny : {evaluation.MatchedRule!.Display()}, espace {zoneNamespace.Name}).");
        }

        var credential = zoneNamespace.Credentials.Require(zone.Account);
        Terminal.Out($"zone     : {qualified} → {zone.Domain} (compte : {zone.Account}, {AccountCommand.ProviderLabel(account.Provider)})");
        Terminal.Out("endpoint : " + NamecheapDns.Endpoint(account));

        // The stopwatch covers the provider request onward, and each log entry uses the elapsed
        // time at the point it is written.
        var watch = Stopwatch.StartNew();
        var snapshot = DnsRunner.GetHosts(
            qualified,
            account,
            zone.Domain,
            credential,
            TimeSpan.FromSeconds(zoneNamespace.Defaults.TimeoutSeconds));
        // The single provider call is logged even when the request timed out or returned errors.
        var calls = new List<ProviderCall> { snapshot.Call };

        // Timeout is checked before errors and maps to the Timeout exit code with no error text.
        if (snapshot.TimedOut)
        {
            LogTest(session, qualified, account.Provider, zone.Domain, calls, null, watch.ElapsedMilliseconds, true, evaluation, sessionStore);
            Terminal.Out("réponse  : (délai dépassé)");
            return ExitCodes.Timeout;
        }
        if (snapshot.Errors.Count > 0)
        {
            // Errors are joined with " ; " into the single error string of the log entry, and each
            // one is also printed separately.
            LogTest(session, qualified, account.Provider, zone.Domain, calls, string.Join(" ; ", snapshot.Errors), watch.ElapsedMilliseconds, false, evaluation, sessionStore);
            foreach (var error in snapshot.Errors)
            {
                Terminal.Diagnostic("erreur du fournisseur : " + error);
            }
            return ExitCodes.ProviderError;
        }
        LogTest(session, qualified, account.Provider, zone.Domain, calls, null, watch.ElapsedMilliseconds, false, evaluation, sessionStore, records: snapshot.Records);
        // A domain not using the provider's DNS servers only produces a warning, and the exit code
        // stays Success.
        if (!snapshot.IsUsingOurDns)
        {
            Terminal.Diagnostic("attention : le domaine n'utilise pas les serveurs dns du fournisseur (IsUsingOurDNS=false).");
        }
        Terminal.Out($"réponse  : {snapshot.Records.Count} entrée(s) ({watch.ElapsedMilliseconds} ms)");
        return ExitCodes.Success;
    }

    static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // Throws when the option is the last argument. Otherwise it advances index past the value
        // so the caller's loop skips it. A following argument that starts with '-' is still taken
        // as the value.
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        }
        return args[++index];
    }

    static void LogTest(
        SessionInfo session,
        string zone,
        DnsProviderEnum provider,
        string namecheapDomain,
        List<ProviderCall> calls,
        string? error,
        long durationMs,
        bool timedOut,
        PolicyEvaluation evaluation,
        SessionStore sessionStore,
        List<DnsRecord>? records = null)
    {
        // Every test entry records action list on target *, the policy decision and matched rule,
        // and two false flags. The record count is filled in only when records were returned.
        SessionLogger.LogOperation(
            session,
            zone,
            provider,
            namecheapDomain,
            "list",
            "*",
            evaluation.Decision,
            evaluation.MatchedRule?.Display(),
            false,
            false,
            records,
            records?.Count,
            calls,
            error,
            durationMs,
            timedOut);
        // The session is touched after each logged test, including denied ones.
        sessionStore.Touch(session);
    }
}
