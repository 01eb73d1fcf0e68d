/*
 * Parses the command line, dispatches it to a command handler and turns failures into process exit
 * codes. Main wraps Run: a CliException becomes a diagnostic plus its own exit code, and any other
 * exception becomes a diagnostic with code 1. Run first removes the global options, wherever they
 * appear, and records whether sessions are disabled in the shared SessionStore.Disabled flag.
 * Help, version and readme are answered before the configuration catalog is loaded. Otherwise the
 * first remaining word picks the handler, and the rest are its arguments. For example, `record
 * --session s1 list` becomes command "record" with args ["list"] and session "s1".
 */
using System.Reflection;
using DnsClient.Console.Commands;
using DnsClient.Console.Core;

namespace DnsClient.Console;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            // Any exception from switching the console to UTF-8 is swallowed, so the program still
            // runs with the console's existing encoding.
            System.Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
        }

        try
        {
            return Run(args);
        }
        catch (CliException e)
        {
            // The exception's ExitCode is returned unchanged, for example UsageError for an
            // unknown command.
            Terminal.Diagnostic(e.Message);
            return e.ExitCode;
        }
        catch (Exception e)
        {
            // Every exception that isn't a CliException maps to 1, the same code the help table
            // lists for provider errors.
            Terminal.Diagnostic("erreur inattendue : " + e.Message);
            return 1;
        }
    }

    private static int Run(string[] args)
    {
        // Global options are removed before the command word is read, so they may come before,
        // between or after the command's own arguments.
        var (configDir, sessionId, noSessions, rest) = ExtractGlobalOptions(args);
        var root = ConfigDirectory.Resolve(configDir);
        // Sessions are off if either --no-sessions is given or the environment check says so. The
        // static flag is set before any handler runs.
        SessionStore.Disabled = noSessions || SessionStore.DisabledByEnvironment();

        // An empty command line also shows the help, and it exits with success rather than a usage
        // error.
        if (rest.Count == 0 || rest[0] is "--help" or "-h" or "help")
        {
            PrintHelp();
            return ExitCodes.Success;
        }

        if (rest[0] is "--version" or "-v")
        {
            Terminal.Out("dns-client " + ResolveVersion());
            return ExitCodes.Success;
        }

        if (rest[0] is "--readme" or "readme")
        {
            Terminal.Out(EmbeddedReadme.Load());
            return ExitCodes.Success;
        }

        var command = rest[0];
        var commandArgs = rest.Skip(1).ToList();
        // The catalog is loaded only after the help, version and readme exits, so those three
        // never read the configuration.
        var catalog = ConfigCatalog.Load(root);

        // PolicyCommand.Run is not given the session id. An explicit --session is therefore
        // resolved through SessionStore here before dispatch, while the other handlers receive
        // sessionId as an argument.
        if (sessionId != null && command == "policy")
            SessionStore.Load().ResolveExplicit(sessionId);

        // The switch throws for an unknown command instead of returning a code, so the message and
        // UsageError reach the diagnostic handler in Main.
        return command switch
        {
            "record" => RecordCommand.Run(commandArgs, catalog, sessionId),
            "policy" => PolicyCommand.Run(commandArgs, catalog),
            "account" => AccountCommand.Run(commandArgs, catalog, sessionId),
            "zone" => ZoneCommand.Run(commandArgs, catalog, sessionId),
            "session" => SessionCommand.Run(commandArgs, catalog),
            _ => throw new CliException(ExitCodes.UsageError, "commande inconnue : " + command + " (voir `dns-client --help`)"),
        };
    }

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // Everything from '+' onward is dropped, so "1.4.0+abc123" is printed as "1.4.0". A
            // value without '+' is printed whole.
            var plus = informational.IndexOf('+');
            return plus < 0 ? informational : informational.Substring(0, plus);
        }

        // The fallback prints the first three components of the assembly version, or "0.0.0" if
        // the assembly has no version.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static (string? ConfigDir, string? SessionId, bool NoSessions, List<string> Remaining) ExtractGlobalOptions(string[] args)
    {
        string? configDir = null;
        string? sessionId = null;
        var noSessions = false;
        var rest = new List<string>();

        // Each option that takes a value consumes the next argument. If an option is repeated, the
        // last value wins.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config-dir")
            {
                // A trailing --config-dir or --session with nothing after it is a usage error
                // rather than a null value.
                if (i + 1 >= args.Length)
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --config-dir.");
                // The pre-increment skips the value, so it is not added to the remaining
                // arguments.
                configDir = args[++i];
            }
            else if (args[i] == "--session")
            {
                if (i + 1 >= args.Length)
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --session.");
                sessionId = args[++i];
            }
            else if (args[i] == "--no-sessions")
            {
                noSessions = true;
            }
            else
            {
                // Everything that isn't a global option keeps its original order, so rest[0] is
                // the first non-option word.
                rest.Add(args[i]);
            }
        }

        return (configDir, sessionId, noSessions, rest);
    }

    private static void PrintHelp()
    {
        // The exit-code table printed here should match the codes that handlers pass to
        // CliException. Code 1 here also covers unexpected exceptions from Main.
        Terminal.Out(
            "dns-client — édition des entrées dns d'une zone sous politique d'autorisation (allow/deny)\n" +
            "\n" +
            "Usage :\n" +
            "  dns-client record list   --zone <nom> [--type <t>] [--name <n>] [--json] [--once]\n" +
            "  dns-client record add    --zone <nom> --type <t> --name <n> --value <v>\n" +
            "                           [--ttl <s>] [--mx-pref <n>] [--json] [--once]\n" +
            "  dns-client record update --zone <nom> --type <t> --name <n> [--old-value <v>]\n" +
            "                           [--value <v>] [--ttl <s>] [--mx-pref <n>] [--json] [--once]\n" +
            "  dns-client record delete --zone <nom> --type <t> --name <n> [--value <v>] [--json] [--once]\n" +
            "  dns-client policy check  <zone> <opération> <entrée>\n" +
            "  dns-client policy allow  <zone> <opérations> <motif-entrée>\n" +
            "  dns-client policy deny   <zone> <opérations> <motif-entrée>\n" +
            "  dns-client policy remove <zone> <opérations> <motif-entrée>\n" +
            "  dns-client policy list [--json]\n" +
            "  dns-client account add <nom> --provider namecheap --client-ip <ipv4>\n" +
            "                         --api-user <utilisateur> --api-key-stdin\n" +
            "                         [--user-name <compte>] [--sandbox] [--endpoint <url>]\n" +
            "  dns-client account remove <nom>\n" +
            "  dns-client account list [--json]\n" +
            "  dns-client account domains <nom> [--json]\n" +
            "  dns-client zone add <nom> --account <compte> --domain <domaine>\n" +
            "  dns-client zone remove <nom>\n" +
            "  dns-client zone list [--json]\n" +
            "  dns-client zone test <nom>\n" +
            "  dns-client session start [<id>]\n" +
            "  dns-client session end [<id>]\n" +
            "  dns-client session current [--json]\n" +
            "  dns-client session list [--json]\n" +
            "  dns-client --version | --readme | --help\n" +
            "\n" +
            "Zones, comptes et espaces de configuration :\n" +
            "  une zone ou un compte se désigne par <nom> ou <espace>/<nom> ; les espaces\n" +
            "  sont les sous-répertoires de la racine de configuration\n" +
            "  (<racine>/<espace>/config.json, credentials.json, policies.json — defaults\n" +
            "  et politique propres à l'espace). <nom> seul : l'unique espace qui le\n" +
            "  déclare, sinon l'espace default, sinon erreur (250) ; une déclaration sans\n" +
            "  espace va dans default. Une zone est déclarée dans l'espace de son compte.\n" +
            "  Les journaux (sessions et debug) vont dans .log/dns-client/ du répertoire\n" +
            "  de travail.\n" +
            "\n" +
            "Options globales :\n" +
            "  --config-dir <chemin>   racine de configuration (sinon DNSCLIENT_HOME,\n" +
            "                          sinon ./.conf/dns-client s'il existe, sinon\n" +
            "                          ~/.conf/dns-client s'il existe, sinon\n" +
            "                          ./.conf/dns-client créé à la première écriture)\n" +
            "  --session <id>          session à utiliser ; créée automatiquement si\n" +
            "                          l'id n'existe pas (expire après 10 min d'inactivité)\n" +
            "  --no-sessions           désactive l'inscription locale des sessions (index\n" +
            "                          et journaux) ; équivaut à DNSCLIENT_NO_SESSIONS=1\n" +
            "\n" +
            "Opérations : list, add, update, delete. Motif d'entrée : `TYPE:nom`\n" +
            "(glob `*`, ex. \"A:www\", \"TXT:*\", \"*\") ; `list` s'évalue contre \"*\".\n" +
            "\n" +
            "Codes de sortie :\n" +
            "  0        succès                       1    erreur du fournisseur\n" +
            "  2        entrée introuvable/ambiguë   250  erreur de configuration\n" +
            "  251      délai dépassé                252  erreur d'usage\n" +
            "  253      autorisation utilisateur requise\n" +
            "  254      refusé par la politique      255  erreur de connexion http");
    }
}
