/*
 * Implements the session subcommands. Run checks the arguments, loads the session store once and
 * reads the inactivity window from the catalog's global defaults. It then dispatches to Start,
 * End, Current or List with the remaining arguments. Every handler works on that one store
 * instance and the same inactivity minutes, which decide whether a session counts as active or
 * expired. Current and List print either human-readable lines or JSON built through ToView. Every
 * path that does not throw returns Success, even when there is nothing to end or show.
 */
using System.Text.Json;
using DnsClient.Console.Core;

namespace DnsClient.Console.Commands;

public static class SessionCommand
{
    public static int Run(
        IReadOnlyList<string> args,
        ConfigCatalog catalog)
    {
        if (args.Count == 0)
        {
            throw new CliException(
                ExitCodes.UsageError,
                "sous-commande session manquante (start, end, current, list).");
        }
        // A disabled store is only reported as a diagnostic; the command still runs against
        // whatever Load returns.
        if (SessionStore.Disabled)
        {
            Terminal.Diagnostic("inscription locale des sessions désactivée (--no-sessions ou DNSCLIENT_NO_SESSIONS=1) — aucune donnée n'est persistée.");
        }
        var store = SessionStore.Load();
        var inactivity = catalog.GlobalDefaults.SessionInactivityMinutes;
        var sub = args[0];
        var rest = args.Skip(1).ToList();
        return sub switch
        {
            "start" => Start(store, rest),
            "end" => End(store, rest, inactivity),
            "current" => Current(store, rest.Contains("--json"), inactivity),
            "list" => List(store, rest.Contains("--json"), inactivity),
            _ => throw new CliException(ExitCodes.UsageError, "sous-commande session inconnue : " + sub)
        };
    }

    static int Start(SessionStore store, List<string> args)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session start [<id>]");
        }
        // Passing null when no id is given leaves the choice of id to Create.
        var session = store.Create(args.Count == 1 ? args[0] : null, explicitStart: true);
        // The bare id is the only normal output, while the confirmation goes through Diagnostic.
        Terminal.Out(session.Id);
        Terminal.Diagnostic("session démarrée : " + session.Id);
        return ExitCodes.Success;
    }

    static int End(SessionStore store, List<string> args, int inactivityMinutes)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session end [<id>]");
        }
        SessionInfo? session;
        // An explicit id goes through Find, which takes no inactivity window; without an id,
        // FindActive chooses using the window.
        if (args.Count == 1)
        {
            session = store.Find(args[0]);
            if (session is null)
            {
                Terminal.Diagnostic("session inconnue : " + args[0] + " — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        else
        {
            session = store.FindActive(inactivityMinutes);
            if (session is null)
            {
                Terminal.Diagnostic("aucune session active — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        // Unknown and already ended sessions are not errors, so repeating end still exits with
        // Success.
        if (session.EndedAt is not null)
        {
            Terminal.Diagnostic("la session " + session.Id + " est déjà terminée.");
            return ExitCodes.Success;
        }
        store.End(session);
        Terminal.Diagnostic("session terminée : " + session.Id);
        return ExitCodes.Success;
    }

    static int Current(SessionStore store, bool json, int inactivityMinutes)
    {
        var current = store.FindActive(inactivityMinutes);
        if (json)
        {
            Terminal.Out(current is null ? "null" : JsonSerializer.Serialize(ToView(current, inactivityMinutes), JsonDefaults.Output));
            return ExitCodes.Success;
        }
        if (current is null)
        {
            Terminal.Out("(aucune session active)");
            return ExitCodes.Success;
        }
        // Time left before expiry is last activity plus the window minus now. For example,
        // activity at 10:00, a 30-minute window and now 10:12:30 give 17.5 minutes.
        var restant = current.LastActivityAt.AddMinutes(inactivityMinutes) - DateTime.UtcNow;
        Terminal.Out("session    : " + current.Id);
        Terminal.Out(FormattableString.Invariant($"début      : {current.StartedAt:yyyy-MM-ddTHH:mm:ssZ}"));
        Terminal.Out(FormattableString.Invariant($"activité   : {current.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}"));
        // Ceiling rounds a partial minute up, so 17.5 prints as 18, and Max clamps a passed
        // deadline to 0.
        Terminal.Out($"expiration : dans {Math.Max(0, (int)Math.Ceiling(restant.TotalMinutes))} min");
        return ExitCodes.Success;
    }

    static int List(SessionStore store, bool json, int inactivityMinutes)
    {
        // Sessions are ordered by most recent activity first, in both output formats.
        var all = store.Sessions.OrderByDescending(s => s.LastActivityAt).ToList();
        if (json)
        {
            Terminal.Out(JsonSerializer.Serialize(all.Select(s => ToView(s, inactivityMinutes)).ToList(), JsonDefaults.Output));
            return ExitCodes.Success;
        }
        if (all.Count == 0)
        {
            Terminal.Out("(aucune session)");
            return ExitCodes.Success;
        }
        // One timestamp serves every row, so all states are judged at the same instant.
        var now = DateTime.UtcNow;
        foreach (var session in all)
        {
            var state = session.State(inactivityMinutes, now).ToString().ToLowerInvariant();
            // The state is left-aligned in 7 characters, the length of expired, so the activity
            // column lines up.
            Terminal.Out(FormattableString.Invariant($"{session.Id}  {state,-7}  activité : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}"));
        }
        return ExitCodes.Success;
    }

    /// <summary>
    /// This anonymous projection is serialized for --json. The state is computed against the
    /// current UTC time on each call and lowercased to match the text output.
    /// </summary>
    static object ToView(SessionInfo session, int inactivityMinutes) => new
    {
        session.Id,
        session.StartedAt,
        session.LastActivityAt,
        session.EndedAt,
        state = session.State(inactivityMinutes, DateTime.UtcNow).ToString().ToLowerInvariant()
    };
}
