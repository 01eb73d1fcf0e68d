/*
 * Holds one DNS operation's outcome: policy decision, matched rule, change flag, records, error,
 * duration and timeout.
 */
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

public sealed record OperationResult(
    string Zone,
    DnsProviderEnum Provider,
    string Domain,
    string Operation,
    string Record,
    PolicyDecisionEnum Decision,
    string MatchedRule,
    bool Changed,
    List<DnsRecord> Records,
    int? RecordCount,
    string Error,
    long DurationMs,
    bool TimedOut);
