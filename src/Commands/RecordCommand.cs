/*
 * Runs the `record` subcommands against one zone. It parses and checks the options, takes the zone
 * and account from local configuration, resolves the session, and asks the policy whether the
 * operation on its target is allowed. Each operation then fetches the provider's current host
 * list. `list` filters that snapshot. `add`, `update` and `delete` build a full replacement list
 * and send it in one setHosts call. Every returned result goes through `Emit`, which logs the
 * operation, touches the session and, with `--json`, prints one result object.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using DnsClient.Console.Core;

namespace DnsClient.Console.Commands;

/// <summary>
/// Commande `record …` : consultation et modification des entrées d'une zone,
/// toujours soumises à la politique autorisé/interdit. La comparaison porte sur l'identifiant
/// réel des entrées (`HostId`) lorsqu'il est connu, pas sur la chaîne d'affichage.
/// </summary>
public static class RecordCommand
{
    /// <summary>Dispatche `record list|add|update|delete`. Renvoie le code de sortie.</summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog, string sessionId)
    {
        // Checked before anything else so that `args[0]` is never read on an empty list; the error
        // is raised as an exception rather than through `Emit`.
        if (args.Count == 0)
            throw new CliException(ExitCodes.UsageError, "sous-commande record manquante (list, add, update, delete).");

        // The operation is normalized before the options are parsed because `ParseOptions`
        // validates the options for each operation; the options list excludes the subcommand
        // itself.
        var operation = DnsOperations.Normalize(args[0]);
        var options = ParseOptions(operation, args.Skip(1).ToList());

        // Zone et espace de noms uniquement depuis la configuration locale (jamais depuis un fournisseur).
        var (ns, localZone) = catalog.ResolveZone(options.Zone);
        // The qualified name is used for display, logging and the provider calls, while
        // `localZone` stays the key for the zone configuration and the policy lookup.
        var zone = ns.Qualify(localZone);
        var store = SessionStore.Load();
        // The store is kept in the context so that `Emit` can refresh the session's activity on
        // every result path.
        var session = store.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);
        var zoneConfig = ns.Zones[localZone];
        var account = ns.GetAccount(zoneConfig.Account, localZone);
        // A `--timeout` value overrides the namespace default, and both are in seconds.
        var timeout = TimeSpan.FromSeconds(
            options.TimeoutSeconds ?? ns.Defaults.TimeoutSeconds);

        // `list` is checked against the wildcard target, while the others use "TYPE:name". For
        // example, the normalized type A with name www gives "A:www", the same string the
        // allow/deny commands in `ReportUnknown` print.
        var target = operation == "list" ? "*" : $"{options.Type}:{options.Name}";
        var evaluation = PolicyEvaluator.Evaluate(ns.Policy, localZone, operation, target);
        var context = new OperationContext(
            zone, zoneConfig, account, operation, target, evaluation, options.Once, options.Json, session, store);

        // A deny stops here, before any credential lookup or provider call, so the log records an
        // empty call list.
        if (evaluation.Decision == PolicyDecisionEnum.Deny)
        {
            Terminal.Diagnostic(
                $"opération refusée par la politique (deny : {evaluation.MatchedRule.Display()}, espace {ns.Name}).");
            return Emit(context, ExitCodes.Denied, changed: false, records: null, recordCount: null, new List<ProviderCall>());
        }
        // An unknown decision without `--once` stops with ApprovalRequired after printing the
        // commands the user can run; with `--once` it falls through and runs this one time.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown && !options.Once)
        {
            ReportUnknown(zone, operation, target);
            return Emit(context, ExitCodes.ApprovalRequired, changed: false, records: null, recordCount: null, new List<ProviderCall>());
        }
        if (evaluation.Decision == PolicyDecisionEnum.Unknown)
            Terminal.Diagnostic("opération ponctuelle (--once) : la décision n'est pas persistée.");

        // Credentials are required only after the policy lets the operation through, so denied or
        // unapproved requests never need them.
        var credential = ns.Credentials.Require(zoneConfig.Account);
        var calls = new List<ProviderCall>();
        // Started before the read so that the reported durations cover the fetch plus any setHosts
        // call.
        var stopwatch = Stopwatch.StartNew();

        // Every operation reads the current hosts first, including writes, because each write
        // sends back a complete list built from this snapshot.
        var snapshot = DnsRunner.GetHosts(zone, account, zoneConfig.Domain, credential, timeout);
        calls.Add(snapshot.Call);
        // A timeout is tested before provider errors and is reported with its own exit code and
        // the `timedOut` flag.
        if (snapshot.TimedOut)
        {
            Terminal.Diagnostic($"aucune réponse après {timeout.TotalSeconds:0} s — délai dépassé. Augmentez --timeout (0 = illimité).");
            return Emit(context, ExitCodes.Timeout, changed: false, records: null, recordCount: null, calls, durationMs: stopwatch.ElapsedMilliseconds, timedOut: true);
        }
        if (snapshot.Errors.Count > 0)
            return EmitProviderErrors(context, snapshot.Errors, calls, stopwatch.ElapsedMilliseconds);

        // Only a warning: the operation still goes ahead even though the provider's servers are
        // not serving this domain.
        if (!snapshot.IsUsingOurDns)
            Terminal.Diagnostic("attention : le domaine n'utilise pas les serveurs dns du fournisseur (IsUsingOurDNS=false) — les entrées gérées ici ne sont pas servies.");

        // Any operation other than list, add or update runs as delete, the same grouping
        // `ParseOptions` uses in its default branch.
        return operation switch
        {
            "list" => RunList(context, options, snapshot, calls, stopwatch),
            "add" => RunAdd(context, options, snapshot, credential, timeout, calls, stopwatch),
            "update" => RunUpdate(context, options, snapshot, credential, timeout, calls, stopwatch),
            _ => RunDelete(context, options, snapshot, credential, timeout, calls, stopwatch),
        };
    }

    // --- list ------------------------------------------------------------------------------

    private static int RunList(OperationContext context, RecordOptions options, HostsSnapshot snapshot,
        List<ProviderCall> calls, Stopwatch stopwatch)
    {
        // Type and name act as optional case-insensitive filters, and the ordinal sort by name,
        // type and value keeps the output order stable between runs.
        var records = snapshot.Records
            .Where(r => options.Type == null || string.Equals(r.Type, options.Type, StringComparison.OrdinalIgnoreCase))
            .Where(r => options.Name == null || string.Equals(r.Name, options.Name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Name, StringComparer.Ordinal)
            .ThenBy(r => r.Type, StringComparer.Ordinal)
            .ThenBy(r => r.Value, StringComparer.Ordinal)
            .ToList();

        // Shows the filtered count against the zone total; the `recordCount` passed to `Emit` is
        // the total, not the filtered count.
        Terminal.Diagnostic($"{context.Zone} ({context.Config.Domain}) : {records.Count} entrée(s) sur {snapshot.Records.Count}.");
        // In JSON mode the records are printed only inside the object written by `Emit`, never as
        // text lines.
        if (!context.Json)
        {
            if (records.Count == 0)
                Terminal.Out("(aucune entrée)");
            foreach (var record in records)
                Terminal.Out(record.Display());
        }
        return Emit(context, ExitCodes.Success, changed: false, records, recordCount: snapshot.Records.Count, calls, durationMs: stopwatch.ElapsedMilliseconds);
    }

    // --- add / update / delete (setHosts complet) ------------------------------------------

    private static int RunAdd(OperationContext context, RecordOptions options, HostsSnapshot snapshot,
        AccountCredential credential, TimeSpan timeout, List<ProviderCall> calls, Stopwatch stopwatch)
    {
        // A duplicate needs the same type, name and exactly equal value; an entry differing only
        // in TTL or MX preference still counts as a duplicate.
        var duplicate = snapshot.Records.FirstOrDefault(
            r => r.SameTypeAndName(options.Type!, options.Name!) && r.Value == options.Value);
        if (duplicate != null)
            return EmitConflict(context, "l'entrée existe déjà : " + duplicate.Display(), calls, snapshot.Records.Count, stopwatch);

        // A missing TTL takes the default. A preference is set only for MX, with a default if none
        // was given; every other type, MXE included, gets null.
        var added = new DnsRecord
        {
            Type = options.Type!,
            Name = options.Name!,
            Value = options.Value!,
            Ttl = options.Ttl ?? DnsRecord.DefaultTtl,
            MxPref = options.Type == "MX" ? options.MxPref ?? DnsRecord.DefaultMxPref : null,
        };
        // The snapshot's records are cloned so the snapshot itself is never changed; the new entry
        // goes at the end of the full list.
        var records = snapshot.Records.Select(r => r.Clone()).Append(added).ToList();
        // Aligner le type de courriel de la zone sur le type d'entrée ajouté (MX/MXE)
        // plutôt que d'échouer.
        var emailType = EffectiveEmailType(snapshot.EmailType, options.Type);

        // Only the new entry is passed as touched, so text and JSON output show just that entry
        // and not the whole zone.
        return ApplySetHosts(context, records, new List<DnsRecord> { added }, emailType, credential, timeout, calls, stopwatch,
            successMessage: "entrée ajoutée : " + added.Display());
    }

    private static int RunUpdate(OperationContext context, RecordOptions options, HostsSnapshot snapshot,
        AccountCredential credential, TimeSpan timeout, List<ProviderCall> calls, Stopwatch stopwatch)
    {
        // Without `--old-value`, every entry of that type and name matches; with it, only the
        // entry holding that exact value matches.
        var matches = snapshot.Records
            .Where(r => r.SameTypeAndName(options.Type!, options.Name!))
            .Where(r => options.OldValue == null || r.Value == options.OldValue)
            .ToList();
        if (matches.Count == 0)
            return EmitConflict(context, NotFoundMessage(context.Target, options.OldValue), calls, snapshot.Records.Count, stopwatch);
        // Several candidates are refused rather than all updated, and their values are listed so
        // the caller can choose one with `--old-value`.
        if (matches.Count > 1)
            return EmitConflict(
                context,
                "cible ambiguë — préciser --old-value parmi : " + string.Join(" | ", matches.Select(r => r.Value)),
                calls, snapshot.Records.Count, stopwatch);

        var records = snapshot.Records.Select(r => r.Clone()).ToList();
        // Finds, among the clones, the one that stands for the single match, by HostId when the
        // provider gave one and otherwise by type, name and value.
        var replaced = records.First(r => ReferencesSameRecord(r, matches[0]));
        // Only the fields given on the command line change. For example, `--ttl 300` alone keeps
        // the current value and MX preference.
        if (options.Value != null)
            replaced.Value = options.Value;
        if (options.Ttl.HasValue)
            replaced.Ttl = options.Ttl.Value;
        if (options.MxPref.HasValue)
            replaced.MxPref = options.MxPref;
        var emailType = EffectiveEmailType(snapshot.EmailType, options.Type);

        return ApplySetHosts(context, records, new List<DnsRecord> { replaced }, emailType, credential, timeout, calls, stopwatch,
            successMessage: "entrée modifiée : " + replaced.Display());
    }

    private static int RunDelete(OperationContext context, RecordOptions options, HostsSnapshot snapshot,
        AccountCredential credential, TimeSpan timeout, List<ProviderCall> calls, Stopwatch stopwatch)
    {
        // Here `--value` narrows the selection, playing the role `--old-value` plays for update.
        var matches = snapshot.Records
            .Where(r => r.SameTypeAndName(options.Type!, options.Name!))
            .Where(r => options.Value == null || r.Value == options.Value)
            .ToList();
        if (matches.Count == 0)
            return EmitConflict(context, NotFoundMessage(context.Target, options.Value), calls, snapshot.Records.Count, stopwatch);
        // Several matches are refused only when no value was given. With a value, every match is
        // deleted; this only happens when identical entries exist, and the message reports the
        // count.
        if (matches.Count > 1 && options.Value == null)
            return EmitConflict(
                context,
                "cible ambiguë — préciser --value parmi : " + string.Join(" | ", matches.Select(r => r.Value)),
                calls, snapshot.Records.Count, stopwatch);

        // Keeps every entry that corresponds to none of the matches. Without a HostId the
        // comparison uses type, name and value, so identical copies are removed together.
        var records = snapshot.Records.Where(r => !matches.Any(m => ReferencesSameRecord(r, m))).Select(r => r.Clone()).ToList();
        // An empty result only triggers a warning; the empty list is still sent.
        if (records.Count == 0)
            Terminal.Diagnostic("attention : la zone ne contiendra plus aucune entrée après cette suppression.");
        // Delete keeps the zone's email type unchanged and reports the removed snapshot entries as
        // touched.
        return ApplySetHosts(context, records, matches, snapshot.EmailType, credential, timeout, calls, stopwatch,
            successMessage: $"entrée(s) supprimée(s) : {matches.Count}");
    }

    private static int ApplySetHosts(OperationContext context, List<DnsRecord> records, List<DnsRecord> touched,
        string? emailType, AccountCredential credential, TimeSpan timeout, List<ProviderCall> calls,
        Stopwatch stopwatch, string successMessage)
    {
        // The complete list built by the caller is sent in a single call, along with the email
        // type to apply.
        var outcome = DnsRunner.SetHosts(context.Zone, context.Account, context.Config.Domain, credential, records, emailType, timeout);
        calls.Add(outcome.Call);
        // After a timeout on the write the result is reported as unchanged, although the provider
        // may have applied it; the diagnostics point to `record list` to check.
        if (outcome.TimedOut)
        {
            Terminal.Diagnostic($"aucune réponse du fournisseur après {timeout.TotalSeconds:0} s — délai dépassé sur setHosts.");
            Terminal.Diagnostic("l'état de la zone est incertain : relancer `dns-client record list` pour constater l'état réel.");
            return Emit(context, ExitCodes.Timeout, changed: false, records: null, recordCount: null, calls, durationMs: stopwatch.ElapsedMilliseconds, timedOut: true);
        }
        if (outcome.Errors.Count > 0)
            return EmitProviderErrors(context, outcome.Errors, calls, stopwatch.ElapsedMilliseconds);
        // `records.Count` here is the zone size after the change, which is also the `recordCount`
        // logged as the new total.
        Terminal.Diagnostic($"{successMessage} ({records.Count} entrée(s) dans la zone, {stopwatch.ElapsedMilliseconds} ms)");
        if (!context.Json)
            foreach (var record in touched)
                Terminal.Out(record.Display());
        return Emit(context, ExitCodes.Success, changed: true, touched, recordCount: records.Count, calls, durationMs: stopwatch.ElapsedMilliseconds);
    }

    // --- utilitaires -----------------------------------------------------------------------

    private static string? EffectiveEmailType(string? current, string type)
    {
        // Only MX and MXE call for an email type; any other type keeps the current one. The switch
        // compares exactly, so it relies on the type already being normalized.
        var wanted = type switch { "MX" => "MX", "MXE" => "MXE", _ => null };
        // The comparison ignores case. For example, a current "mx" with type MX stays unchanged,
        // while no current type with MXE becomes "MXE" and prints a diagnostic.
        if (wanted == null || string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
            return current;
        Terminal.Diagnostic($"type de courriel de la zone ajusté : {current ?? "(aucun)"} → {wanted} (requis pour servir les entrées {type}).");
        return wanted;
    }

    private static string NotFoundMessage(string target, string? value) =>
        value == null ? $"aucune entrée {target} dans la zone." : $"aucune entrée {target} avec la valeur {value} dans la zone.";

    /// <summary>
    /// With a known HostId only the ids are compared, so edited clones still match; otherwise it
    /// falls back to type, name and exact value.
    /// </summary>
    private static bool ReferencesSameRecord(DnsRecord candidate, DnsRecord original)
        => original.HostId == null
            ? candidate.SameTypeAndName(original.Type, original.Name) && candidate.Value == original.Value
            : candidate.HostId == original.HostId;

    /// <summary>
    /// Lists the three follow-ups: a permanent allow, a permanent deny, or a one-time rerun with
    /// `--once`.
    /// </summary>
    private static void ReportUnknown(string zone, string operation, string target)
    {
        Terminal.Diagnostic("opération non couverte par la politique (unknown).");
        Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
        Terminal.Diagnostic($"  dns-client policy allow {zone} {operation} \"{target}\"   # autoriser toujours");
        Terminal.Diagnostic($"  dns-client policy deny  {zone} {operation} \"{target}\"   # refuser toujours");
        Terminal.Diagnostic("  dns-client record " + operation + " --once …   # autoriser une seule fois");
    }

    /// <summary>
    /// A conflict means nothing was sent to the provider. It reports the snapshot's total and puts
    /// the message into the logged and JSON error field.
    /// </summary>
    private static int EmitConflict(OperationContext context, string message, List<ProviderCall> calls, int recordCount, Stopwatch stopwatch)
    {
        Terminal.Diagnostic(message);
        return Emit(context, ExitCodes.RecordConflict, changed: false, records: null, recordCount: recordCount, calls, error: message, durationMs: stopwatch.ElapsedMilliseconds);
    }

    private static int EmitProviderErrors(OperationContext context, List<string> errors, List<ProviderCall> calls, long durationMs, bool changed = false, int? recordCount = null)
    {
        foreach (var error in errors)
            Terminal.Diagnostic("erreur du fournisseur : " + error);
        // The errors are joined into a single error string for the log and the JSON result, while
        // each one was already printed as its own diagnostic.
        return Emit(context, ExitCodes.ProviderError, changed, records: null, recordCount, calls, error: string.Join(" ; ", errors), durationMs);
    }

    private static int Emit(OperationContext context, int exitCode, bool changed, List<DnsRecord>? records,
        int? recordCount, List<ProviderCall> calls, string? error = null, long durationMs = 0, bool timedOut = false)
    {
        // The operation is logged on every path, including deny, approval required, conflict and
        // timeout, with the policy decision and matched rule if there is one.
        SessionLogger.LogOperation(context.Session, context.Zone, context.Account.Provider, context.Config.Domain,
            context.Operation, context.Target, context.Evaluation.Decision, context.Evaluation.MatchedRule?.Display(),
            context.Once, changed, records, recordCount, calls, error, durationMs, timedOut);
        context.SessionStore.Touch(context.Session);

        // Text mode prints nothing here, because the callers print their own text lines; JSON mode
        // prints exactly one object per run.
        if (context.Json)
        {
            var result = new OperationResult(
                context.Zone, context.Account.Provider, context.Config.Domain, context.Operation, context.Target,
                context.Evaluation.Decision, context.Evaluation.MatchedRule?.Display(), changed, records, recordCount, error, durationMs, timedOut);
            Terminal.Out(JsonSerializer.Serialize(result, JsonDefaults.Output));
        }
        return exitCode;
    }

    // --- analyse des options ---------------------------------------------------------------

    private static RecordOptions ParseOptions(string operation, IReadOnlyList<string> args)
    {
        string? zone = null, type = null, name = null, value = null, oldValue = null;
        int? ttl = null, mxPref = null, timeout = null;
        var json = false;
        var once = false;

        // `NextValue` and `ParseInt` advance `i` by reference, so an option's value is consumed
        // and never read as an option. If an option is repeated, the last value wins.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--zone": zone = NextValue(args, ref i, "--zone"); break;
                case "--type": type = DnsRecordTypes.Normalize(NextValue(args, ref i, "--type")); break;
                // Names are trimmed and lowercased, so "  WWW " becomes "www"; a name that is only
                // spaces ends up empty and is rejected below.
                case "--name": name = NextValue(args, ref i, "--name").Trim().ToLowerInvariant(); break;
                case "--value": value = NextValue(args, ref i, "--value"); break;
                case "--old-value": oldValue = NextValue(args, ref i, "--old-value"); break;
                case "--ttl": ttl = ParseInt(args, ref i, "--ttl", DnsRecord.MinTtl, DnsRecord.MaxTtl); break;
                case "--mx-pref": mxPref = ParseInt(args, ref i, "--mx-pref", 0, 65535); break;
                // A timeout may be zero or any positive int, while TTL uses the bounds defined on
                // `DnsRecord` and the MX preference allows 0 to 65535.
                case "--timeout": timeout = ParseInt(args, ref i, "--timeout", 0, int.MaxValue); break;
                case "--json": json = true; break;
                case "--once": once = true; break;
                default:
                    // Any positional argument after the subcommand also ends up here, since every
                    // accepted token is an option name.
                    throw new CliException(ExitCodes.UsageError, "option inconnue pour record " + operation + " : " + args[i]);
            }
        }
        if (zone == null)
            throw new CliException(ExitCodes.UsageError, "option --zone requise.");
        if (name != null && name.Length == 0)
            throw new CliException(ExitCodes.UsageError, "valeur de --name vide (utiliser @ pour la racine de la zone).");

        // Per-operation rules: for list, type and name are optional filters; add needs a value;
        // update needs at least one change; delete takes `--value` only as a selector.
        switch (operation)
        {
            case "list":
                Forbid(operation, ("--value", value), ("--old-value", oldValue));
                if (ttl.HasValue || mxPref.HasValue)
                    throw new CliException(ExitCodes.UsageError, "--ttl et --mx-pref ne s'appliquent pas à record list.");
                break;
            case "add":
                RequireTypeAndName(operation, type, name);
                if (value == null)
                    throw new CliException(ExitCodes.UsageError, "option --value requise pour record add.");
                Forbid(operation, ("--old-value", oldValue));
                break;
            case "update":
                RequireTypeAndName(operation, type, name);
                if (value == null && !ttl.HasValue && !mxPref.HasValue)
                    throw new CliException(ExitCodes.UsageError, "record update : au moins un changement requis (--value, --ttl ou --mx-pref).");
                break;
            default: // delete
                RequireTypeAndName(operation, type, name);
                Forbid(operation, ("--old-value", oldValue));
                if (ttl.HasValue || mxPref.HasValue)
                    throw new CliException(ExitCodes.UsageError, "--ttl et --mx-pref ne s'appliquent pas à record delete.");
                break;
        }
        // Checked after the per-operation rules and compared exactly with "MX", so an MXE entry
        // cannot take `--mx-pref`.
        if (mxPref.HasValue && type != "MX")
            throw new CliException(ExitCodes.UsageError, "--mx-pref ne s'applique qu'aux entrées MX.");

        return new RecordOptions(zone, type, name, value, oldValue, ttl, mxPref, timeout, json, once);
    }

    private static void RequireTypeAndName(string operation, string? type, string? name)
    {
        if (type == null || name == null)
            throw new CliException(ExitCodes.UsageError, "options --type et --name requises pour record " + operation + ".");
    }

    private static void Forbid(string operation, params (string option, string? value)[] options)
    {
        foreach (var option in options)
            if (option.value != null)
                throw new CliException(ExitCodes.UsageError, option.option + " ne s'applique pas à record " + operation + ".");
    }

    private static int ParseInt(IReadOnlyList<string> args, ref int index, string option, int min, int max)
    {
        var raw = NextValue(args, ref index, option);
        // Both bounds are inclusive; a value that is not an integer or is out of range gives a
        // usage error quoting the raw text.
        if (!int.TryParse(raw, out var value) || value < min || value > max)
            throw new CliException(ExitCodes.UsageError, $"valeur de {option} invalide : {raw} (entier entre {min} et {max}).");
        return value;
    }

    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // Fails when the option is the last argument. Any following token is taken as the value,
        // even one starting with "--".
        if (index + 1 >= args.Count)
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        return args[++index];
    }

    /// <summary>
    /// Bundles everything `Emit` needs, so each result path can log and print without passing the
    /// request details again.
    /// </summary>
    private sealed record OperationContext(
        string Zone, ZoneConfig Config, AccountConfig Account, string Operation, string Target,
        PolicyEvaluation Evaluation, bool Once, bool Json, SessionInfo Session, SessionStore SessionStore);

    /// <summary>
    /// A null field means the option was not given, which the run methods use to choose defaults
    /// and filters.
    /// </summary>
    private sealed record RecordOptions(
        string Zone, string? Type, string? Name, string? Value, string? OldValue, int? Ttl, int? MxPref,
        int? TimeoutSeconds, bool Json, bool Once);
}
