/*
 * Handles the "policy" command-line verb: the first argument picks a subcommand, and the rest are
 * parsed either into a rule or into a check query. Each path first resolves the zone argument
 * through the catalog into a namespace and a zone name. It then reads or changes that namespace's
 * policy. check evaluates one operation against the policy and turns the decision into an exit
 * code. list prints every namespace's allow and deny rules in a fixed ordinal order, as JSON or as
 * text. Usage mistakes are thrown as CliException with the usage-error exit code.
 */
using System.Text.Json;
using DnsClient.Console.Core;

namespace DnsClient.Console.Commands;

/// <summary>Gestion des policies d'usage de l'outil : évaluation, ajout, retrait et listing.</summary>
public static class PolicyCommand
{
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande policy manquante (check, allow, deny, remove, list).");
        }

        var sub = args[0];
        // Dropping the subcommand lets ParseRule and Check index their arguments from zero as
        // zone, operations and record.
        var rest = args.Skip(1).ToList();
        switch (sub)
        {
            case "check":
                return Check(catalog, rest);
            case "allow":
                Add(catalog, ParseRule(rest, "policy allow <zone> <opérations> <motif-entrée>"),
                    PolicyListEnum.Allow);
                return ExitCodes.Success;
            case "deny":
                Add(catalog, ParseRule(rest, "policy deny <zone> <opérations> <motif-entrée>"),
                    PolicyListEnum.Deny);
                return ExitCodes.Success;
            case "remove":
            {
                var rule = ParseRule(rest, "policy remove <zone> <opérations> <motif-entrée>");
                var (ns, zone) = catalog.ResolvePolicyScope(rule.Zone);
                // The rule's zone is replaced by the resolved zone before removal, as in Add, so
                // the rule compared has the same form as the rules that Add stored.
                rule.Zone = zone;
                ns.Policy.Remove(rule);
                return ExitCodes.Success;
            }
            case "list":
                // Only the presence of --json among the remaining arguments matters; any other
                // extra arguments are ignored here.
                return List(catalog, rest.Contains("--json"));
            default:
                throw new CliException(ExitCodes.UsageError, "sous-commande policy inconnue : " + sub);
        }
    }

    private static void Add(ConfigCatalog catalog, PolicyRule rule, PolicyListEnum list)
    {
        var (ns, zone) = catalog.ResolvePolicyScope(rule.Zone);
        // The stored rule keeps the zone returned by ResolvePolicyScope, and the returned
        // namespace decides which policy receives it.
        rule.Zone = zone;
        ns.Policy.Add(rule, list);
    }

    private static PolicyRule ParseRule(IReadOnlyList<string> args, string usage)
    {
        // Any count other than three fails, so a missing or extra argument never produces a
        // partial rule.
        if (args.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, "usage : " + usage);
        }

        return new PolicyRule
        {
            Zone = args[0].Trim(),
            Operations = DnsOperations.ParseList(args[1]),
            Record = PolicyRule.NormalizeRecordPattern(args[2]),
        };
    }

    private static int Check(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, "usage : policy check <zone> <opération> <entrée>");
        }

        var (ns, zone) = catalog.ResolvePolicyScope(args[0]);
        var operation = DnsOperations.Normalize(args[1]);
        var record = PolicyRule.NormalizeRecordPattern(args[2]);
        var evaluation = PolicyEvaluator.Evaluate(ns.Policy, zone, operation, record);
        // The suffix is added only when a rule matched; otherwise the line ends right after the
        // record.
        var detail = evaluation.MatchedRule == null ? "" : $"  (règle : {evaluation.MatchedRule.Display()})";
        Terminal.Out($"{evaluation.Decision.ToString().ToLowerInvariant(),-8} {ns.Qualify(zone)} {operation} {record}{detail}");
        // Any decision other than Allow or Deny maps to ApprovalRequired, so the exit code
        // separates three outcomes.
        return evaluation.Decision switch
        {
            PolicyDecisionEnum.Allow => ExitCodes.Success,
            PolicyDecisionEnum.Deny => ExitCodes.Denied,
            _ => ExitCodes.ApprovalRequired,
        };
    }

    private static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            // Sortie JSON déterministe : les règles sont triées par ordre ordinal.
            var root = catalog.Namespaces.ToDictionary(
                ns => ns.Name,
                ns => new
                {
                    allow = Sorted(ns.Policy.Allow),
                    deny = Sorted(ns.Policy.Deny),
                },
                StringComparer.Ordinal);
            Terminal.Out(JsonSerializer.Serialize(root, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        // Text mode only: this is a diagnostic line, and the JSON branch returns before reaching
        // it.
        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        if (catalog.Namespaces.Count == 0)
        {
            Terminal.Out("(aucun espace de configuration)");
            return ExitCodes.Success;
        }
        foreach (var ns in catalog.Namespaces)
        {
            Terminal.Out($"[{ns.Name}]");
            PrintSection("allow", ns.Policy.Allow);
            PrintSection("deny", ns.Policy.Deny);
        }
        return ExitCodes.Success;
    }

    /// <summary>
    /// Rules are ordered by zone, then record, then operations key, all ordinal, so the output does
    /// not depend on insertion order or culture.
    /// </summary>
    private static List<PolicyRule> Sorted(IEnumerable<PolicyRule> rules) =>
        rules.OrderBy(r => r.Zone, StringComparer.Ordinal)
            .ThenBy(r => r.Record, StringComparer.Ordinal)
            .ThenBy(r => r.OperationsKey(), StringComparer.Ordinal)
            .ToList();

    private static void PrintSection(string name, IReadOnlyCollection<PolicyRule> rules)
    {
        Terminal.Out(name + ":");
        // An empty section prints a placeholder, so a header line never appears alone.
        if (rules.Count == 0)
        {
            Terminal.Out("  (vide)");
            return;
        }
        foreach (var rule in Sorted(rules))
        {
            Terminal.Out("  " + rule.Display());
        }
    }
}
