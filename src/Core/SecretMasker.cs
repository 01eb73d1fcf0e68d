namespace DnsClient.Console.Core;

using System;

/// <summary>
/// Masquage des credentials dans les textes relayés (stderr/stdout du
/// fournisseur) et les journaux — la clé d'API ne circule jamais en
/// clair dans ce qui remonte.
/// </summary>
public static class SecretMasker
{
    public const string Mask = "[REDACTED]";

    /// <summary>
    /// A null or empty key returns the text unchanged. Matching is case-sensitive, and null text
    /// stays null.
    /// </summary>
    public static string MaskIn(string? text, AccountCredential credential) =>
        String.IsNullOrEmpty(credential?.ApiKey)
            ? text
            : text?.Replace(credential.ApiKey, Mask, StringComparison.Ordinal);
}
