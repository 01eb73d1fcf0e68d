/*
 * Holds one DNS record's type, name, value, TTL, optional MX preference and host id. It can format
 * itself for display, build its policy target, match on type and name, and copy itself.
 */
namespace DnsClient.Console.Core;

/// <summary>
/// Canonical description of a DNS record to manipulate, common to the providers (culture-invariant on input,
/// provider conventions resolved at the boundary).
/// </summary>
public sealed class DnsRecord
{
    public const int MinTtl = 60;
    public const int MaxTtl = 60000;
    public const int DefaultTtl = 1799;
    public const int DefaultMxPref = 10;

    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public int Ttl { get; set; } = DefaultTtl;
    public int? MxPref { get; set; }
    public string? HostId { get; set; }
    /// <summary>
    /// Joins without changing case, so Type "MX" and Name "@" give "MX:@".
    /// </summary>
    public string PolicyTarget() => Type + ":" + Name;
    public string Display()
    {
        // The mx-pref part appears only when MxPref is set, e.g. "  mx-pref 10".
        string pref = MxPref is null ? "" : $"  mx-pref {MxPref}";
        // Type and Name are left-aligned in 6 and 24 columns, so shorter values line up across
        // lines.
        return $"{Type,-6} {Name,-24} {Value}  [ttl {Ttl}{pref}]";
    }
    /// <summary>
    /// Ordinal ignore-case, so "a"/"WWW" matches "A"/"www".
    /// </summary>
    public bool SameTypeAndName(string type, string name)
        => string.Equals(Type, type, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every field is a string or a number, so the copy can be edited without touching the
    /// original.
    /// </summary>
    public DnsRecord Clone()
        => new()
        {
            Type = Type,
            Name = Name,
            Value = Value,
            Ttl = Ttl,
            MxPref = MxPref,
            HostId = HostId,
        };
}
