using System.Text.Json;
using System.Text.Json.Serialization;

namespace DnsClient.Console.Core;

/// <summary>
/// credentials d'un compte. Le compte effectif est user_name s'il est
/// renseigné, sinon api_user.
/// </summary>
public sealed class AccountCredential
{
    public string ApiUser { get; set; } = null!;

    public string ApiKey { get; set; } = null!;

    public string? UserName { get; set; }

    /// <summary>compte effectif pour les appels d'api.</summary>
    [JsonIgnore]
    public string EffectiveUserName =>
        string.IsNullOrWhiteSpace(this.UserName) ? (this.ApiUser ?? "") : this.UserName!;
}
