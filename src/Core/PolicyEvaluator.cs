/*
 * Decides a command's fate by checking the policy's deny rules before its allow rules.
 */
namespace DnsClient.Console.Core;

/// <summary>
/// MatchedRule is null when Decision is Unknown.
/// </summary>
public sealed record PolicyEvaluation(PolicyDecisionEnum Decision, PolicyRule MatchedRule);

/// <summary>
/// Within a list the first matching rule is reported, so rule order changes only which rule is
/// named and never the decision.
/// </summary>
public static class PolicyEvaluator
{
    /// <summary>
    /// Politique en vigueur : un deny gagne toujours. Aucune règle ne
    /// correspond → <see cref="PolicyDecisionEnum.Unknown" />.
    /// </summary>
    public static PolicyEvaluation Evaluate(
        PolicyStore      policy,
        string           zone,
        string           operation,
        string           record) =>
        policy.Deny.FirstOrDefault(rule => rule.Matches(zone, operation, record)) is { } denied
            ? new PolicyEvaluation(PolicyDecisionEnum.Deny, denied)
            : policy.Allow.FirstOrDefault(rule => rule.Matches(zone, operation, record)) is { } allowed
                ? new PolicyEvaluation(PolicyDecisionEnum.Allow, allowed)
                : new PolicyEvaluation(PolicyDecisionEnum.Unknown, null!);
}
