/*
 * Writes session events as JSON lines appended to the session's journal file in the sessions
 * directory. Each public Log method builds a private record stamped with the current UTC time and
 * passes it to Append. Append does nothing while SessionStore.Disabled is set, and it reports
 * failures instead of throwing. Operation events keep at most RecordLogMax records and flag the
 * cut.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

public static class SessionLogger
{
    /// <summary>
    /// Cap on records written per operation event; records past it are dropped and Truncated is
    /// set.
    /// </summary>
    public const int RecordLogMax = 200;

    /// <summary>
    /// explicitStart picks the Mode text: "explicit" when true, "auto" otherwise.
    /// </summary>
    public static void LogStarted(SessionInfo session, bool explicitStart)
    {
        Append(session, new StartedEvent(
            Timestamp(),
            SessionEventTypeEnum.SessionStarted,
            explicitStart ? "explicit" : "auto"));
    }

    public static void LogEnded(SessionInfo session)
    {
        Append(session, new EndedEvent(Timestamp(), SessionEventTypeEnum.SessionEnded));
    }

    public static void LogOperation(SessionInfo session, string? zone,
        DnsProviderEnum provider, string? domain, string operation, string? record,
        PolicyDecisionEnum decision, string? matchedRule,
        bool once, bool changed,
        IReadOnlyList<DnsRecord>? records, int? recordCount,
        IReadOnlyList<ProviderCall> calls, string? error,
        long durationMs, bool timedOut)
    {
        // Tested on the full list before trimming, so 250 records log 200 with Truncated true,
        // while 200 or fewer, or null, give false; recordCount is passed through unchanged.
        bool truncated = records != null && records.Count > RecordLogMax;
        // Null records stay null rather than becoming an empty list.
        var logged = records?.Take(RecordLogMax).ToList();
        Append(session, new OperationEvent(Timestamp(), SessionEventTypeEnum.Operation,
            zone, provider, domain, operation, record, decision, matchedRule,
            once, changed, logged, truncated, recordCount,
            calls.ToList(), error, durationMs, timedOut));
    }

    public static void LogAccountDomains(SessionInfo session, string account,
        DnsProviderEnum provider, int? domainCount,
        IReadOnlyList<ProviderCall> calls, string? error, long durationMs, bool timedOut)
    {
        Append(session, new AccountDomainsEvent(Timestamp(),
            SessionEventTypeEnum.AccountDomains, account, provider, domainCount,
            calls.ToList(), error, durationMs, timedOut));
    }

    private static void Append<T>(SessionInfo session, T logEvent)
    {
        if (SessionStore.Disabled)
            return;
        try
        {
            // Created on every append, so a directory removed mid-session is recreated before
            // writing.
            Directory.CreateDirectory(SessionStore.SessionsDirectory);
            // The trailing newline keeps exactly one serialized event per line.
            File.AppendAllText(
                Path.Combine(SessionStore.SessionsDirectory, session.JournalFileName()),
                JsonSerializer.Serialize(logEvent, JsonDefaults.LogLine) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after this message, so a logging failure never aborts the
            // caller's operation.
            Terminal.Diagnostic($"journalisation de session impossible : {ex.Message}");
        }
    }

    /// <summary>
    /// Second precision; the literal Z suffix is correct only because the time is UtcNow.
    /// </summary>
    private static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private sealed record StartedEvent(string At, SessionEventTypeEnum Type, string Mode);

    private sealed record EndedEvent(string At, SessionEventTypeEnum Type);

    private sealed record AccountDomainsEvent(
        string At, SessionEventTypeEnum Type, string Account,
        DnsProviderEnum Provider, int? DomainCount, List<ProviderCall> Calls,
        string? Error, long DurationMs, bool TimedOut);

    private sealed record OperationEvent(
        string At, SessionEventTypeEnum Type,
        string? Zone, DnsProviderEnum Provider, string? Domain,
        string Operation, string? Record, PolicyDecisionEnum Decision,
        string? MatchedRule, bool Once, bool Changed,
        List<DnsRecord>? Records, bool Truncated,
        int? RecordCount, List<ProviderCall> Calls,
        string? Error, long DurationMs, bool TimedOut);
}
