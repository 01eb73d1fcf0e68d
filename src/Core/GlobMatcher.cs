namespace DnsClient.Console.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Glob des politiques et des portées : <c>*</c> couvre toute suite de
/// caractères, tout autre caractère est littéral (sensible à la casse) ;
/// le motif couvre la valeur entière.
/// </summary>
public static class GlobMatcher
{
    public static bool IsMatch(
        string pattern,
        string value) =>
        Regex.IsMatch(
            value,
            "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + @"\z",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
}
