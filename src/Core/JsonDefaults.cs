using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

/// <summary>
/// The JSON formats of the tool: property names and enum values in snake_case (user_name, api_user,
/// namecheap, session_started), French text kept readable (relaxed encoder).
/// </summary>
public static class JsonDefaults
{
    /// <summary>The configuration, identifiers, policies and sessions files — indented.</summary>
    public static readonly JsonSerializerOptions Files = Create(indented: true);

    /// <summary>The --json outputs — indented.</summary>
    public static readonly JsonSerializerOptions Output = Create(indented: true);

    /// <summary>One event per line of a session journal (.jsonl).</summary>
    public static readonly JsonSerializerOptions LogLine = Create(indented: false);

    /// <summary>
    /// Each call builds its own options instance, so Files and Output share no state even though
    /// they match. LogLine is not indented, so each event stays on one line of the .jsonl. Relaxed
    /// escaping writes accented text as-is.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = indented,
    };
}
