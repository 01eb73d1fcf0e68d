namespace DnsClient.Console.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Une session interactive, observable.
///
/// État dérivé (il n'est jamais stocké) :
/// <list type="bullet">
/// <item>Ended    — fermée proprement (EndedAt renseigné) ;</item>
/// <item>Expired  — fermée de fait (plus d'activité depuis N min) ;</item>
/// <item>Active   — en cours.</item>
/// </list>
/// </summary>
public sealed class SessionInfo
{
    public required string Id { get; set; }

    public DateTime StartedAt { get; set; }

    /// <summary>
    /// DateTime subtraction ignores Kind, so the caller's now must come from the same clock as this
    /// value.
    /// </summary>
    public DateTime LastActivityAt { get; set; }

    /// <summary>
    /// A set EndedAt means Ended regardless of activity. Expired needs strictly more than the
    /// window: with 30 minutes, exactly 30 minutes idle is still Active.
    /// </summary>
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// A null or empty value falls back to "{Id}.jsonl".
    /// </summary>
    public string JournalFile { get; set; }

    /// <summary>
    /// Le nom effectif du journal : explicite s'il y en a un, sinon le dérivé
    /// <c>{Id}.jsonl</c>.
    /// </summary>
    public string JournalFileName() =>
        !String.IsNullOrEmpty(JournalFile)
            ? JournalFile
            : $"{Id}.jsonl";

    /// <summary>État dérivé à l'instant donné — jamais stocké.</summary>
    public SessionStateEnum State(
        int      inactivityMinutes,
        DateTime now) =>
        EndedAt.HasValue
            ? SessionStateEnum.Ended
            : now - LastActivityAt > TimeSpan.FromMinutes(inactivityMinutes)
                ? SessionStateEnum.Expired
                : SessionStateEnum.Active;
}
