using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DnsClient.Console.Core;

namespace DnsClient.Console.Core;

/// <summary>résultat de l'inventaire des domaines d'un compte.</summary>
public sealed record AccountDomainsResult(string Account, DnsProviderEnum Provider, int TotalItems, List<DomainInfo> Domains, string? Error, long DurationMs, bool TimedOut);

/// <summary>un domaine du compte, tel que le décrit getList.</summary>
public sealed class DomainInfo
{
    public string Name { get; set; } = "";

    public string? Id { get; set; }

    public string? User { get; set; }

    /// <summary>date de création, yyyy-MM-dd.</summary>
    public string? CreatedAt { get; set; }

    /// <summary>date d'expiration, yyyy-MM-dd.</summary>
    public string? ExpiresAt { get; set; }

    public bool IsExpired { get; set; }

    public bool IsLocked { get; set; }

    public bool AutoRenew { get; set; }

    public string? WhoisGuard { get; set; }

    public bool IsPremium { get; set; }

    public bool IsOurDns { get; set; }

    /// <summary>date du fournisseur (MM/dd/yyyy) en yyyy-MM-dd ; vide → null ; toute autre forme gardée telle quelle.</summary>
    public static string? NormalizeDate(string? value)
    {
        // Null, empty or blank input all give null.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // A month/day/year value becomes year-month-day. Anything that fails the exact parse is
        // returned as given, without trimming.
        return DateTime.TryParseExact(value.Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>la ligne affichée par `account domains` : nom, expiration et drapeaux vrais.</summary>
    public string Display()
    {
        var flags = new List<string>();
        if (IsExpired)
            flags.Add("expiré");
        if (IsLocked)
            flags.Add("verrouillé");
        if (AutoRenew)
            flags.Add("renouvellement auto");
        if (IsPremium)
            flags.Add("premium");
        if (IsOurDns)
            flags.Add("dns namecheap");
        // The bracketed flags appear only when at least one is true, set apart by two spaces.
        string shown = flags.Count == 0 ? "" : $"  [{string.Join(", ", flags)}]";
        // The name is padded to 32 characters so expiries line up; longer names push the column
        // right.
        return $"{Name,-32} expire : {ExpiresAt ?? "?"}{shown}";
    }
}
