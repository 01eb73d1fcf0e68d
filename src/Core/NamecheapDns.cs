using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using DnsClient.Console.Core;

namespace DnsClient.Console.Core;

/// <summary>
/// Réponse namecheap + durée ; <see cref="TimedOut"/> = délai total dépassé côté client (aucune réponse lue).
/// </summary>
public sealed record NamecheapResponse(
    int? StatusCode,
    string? ReasonPhrase,
    string Body,
    string Status,
    List<string> Errors,
    XDocument? Xml,
    long DurationMs,
    bool TimedOut);

/// <summary>
/// Couche d'accès à l'API namecheap — DOMAINES.
///
/// Une SEULE fonction (<see cref="Execute"/>) fait passer toutes les commandes : POST https en x-www-form-urlencoded,
/// `HttpClient.Timeout` = `Timeout.InfiniteTimeSpan` + CancellationTokenSource contrôlé, parse enveloppe XML
/// (ApiResponse namecheap, Status OK/ERROR + liste Errors). Un <see cref="HttpClient"/> neuf par appel.
///
/// `setHosts` REMPLACE TOUT l'ensemble d'hôtes du domaine — patch partiel impossible, d'où le pattern
/// get→merge→set de l'appelant.
/// </summary>
public static class NamecheapDns
{
    public const string ProductionEndpoint = "https://api.namecheap.com/xml.response";
    public const string SandboxEndpoint = "https://api.sandbox.namecheap.com/xml.response";

    public const string GetHostsCommand = "namecheap.domains.dns.getHosts";
    public const string SetHostsCommand = "namecheap.domains.dns.setHosts";
    public const string GetListCommand = "namecheap.domains.getList";

    /// <summary>Page size utilisée pour l'énumération des domaines du compte.</summary>
    public const int DomainListPageSize = 100;

    /// <summary>Endpoint effectif du compte : endpoint déclaré sinon sandbox/production selon le flag.</summary>
    public static string Endpoint(AccountConfig account)
        => string.IsNullOrWhiteSpace(account.Endpoint)
            ? (account.Sandbox ? SandboxEndpoint : ProductionEndpoint)
            : account.Endpoint;

    /// <summary>
    /// Sépare un domaine au premier point (ex. <c>example.com</c> → <c>example</c> / <c>com</c>) ;
    /// ce sont les champs SLD/TLD de l'API (premier label / reste).
    /// </summary>
    public static (string Sld, string Tld) SplitDomain(string domain)
    {
        var dot = domain.IndexOf('.');
        // A missing dot (IndexOf returns -1), a leading dot or a trailing dot is rejected. The
        // split is at the first dot, so "sub.example.com" gives "sub" / "example.com", and
        // "example.co.uk" gives "example" / "co.uk".
        if (dot <= 0 || dot == domain.Length - 1)
        {
            throw new CliException(ExitCodes.UsageError, $"domaine invalide : {domain} (attendu ex. example.com).");
        }

        return (domain[..dot], domain[(dot + 1)..]);
    }

    /// <summary>
    /// Construit les paramètres d'authentification + commande. Le domaine optionnel est splitté en
    /// SLD/TLD pour les commandes portant sur une zone (getHosts/setHosts) ; les commandes whole-account
    /// (getList) l'omettent.
    /// </summary>
    public static Dictionary<string, string> BuildParameters(
        AccountConfig account, AccountCredential credential, string command, string? domain = null)
    {
        if (string.IsNullOrWhiteSpace(credential.ApiUser) || string.IsNullOrWhiteSpace(credential.ApiKey))
        {
            throw new CliException(ExitCodes.UsageError,
                "identifiants namecheap incomplets (api-user / api-key) — re-déclarer le compte (`dns-client account add`).");
        }

        if (string.IsNullOrWhiteSpace(account.ClientIp))
        {
            throw new CliException(ExitCodes.UsageError,
                "client-ip absent de la déclaration du compte — re-déclarer le compte avec --client-ip (ip IPv4 whitelistée chez namecheap).");
        }

        // Keys are compared ordinally, so they must match the API's exact casing.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ApiUser"] = credential.ApiUser,
            ["ApiKey"] = credential.ApiKey,
            ["UserName"] = credential.EffectiveUserName,
            ["ClientIp"] = account.ClientIp,
            ["Command"] = command,
        };

        // A null domain adds no SLD/TLD. An empty string is not null and fails in SplitDomain.
        if (domain is not null)
        {
            var (sld, tld) = SplitDomain(domain);
            parameters["SLD"] = sld;
            parameters["TLD"] = tld;
        }

        return parameters;
    }

    /// <summary>
    /// Ajoute la liste plate d'hôtes à la façon namecheap (HostName1..N / RecordType1..N / Address1..N /
    /// TTL1..N / MXPref1..N) + EmailType si fourni. A NE PAS utiliser pour getHosts.
    /// </summary>
    public static void AppendHostParameters(
        Dictionary<string, string> parameters, IReadOnlyList<DnsRecord> records, string? emailType)
    {
        for (var i = 0; i < records.Count; i++)
        {
            // Indices are 1-based. Three records give HostName1..HostName3.
            var index = i + 1;
            parameters[$"HostName{index}"] = records[i].Name;
            parameters[$"RecordType{index}"] = records[i].Type;
            parameters[$"Address{index}"] = records[i].Value;
            parameters[$"TTL{index}"] = records[i].Ttl.ToString();
            // MXPref is sent for every record, including non-MX ones, with the default when it is
            // null.
            parameters[$"MXPref{index}"] = (records[i].MxPref ?? DnsRecord.DefaultMxPref).ToString();
        }

        // A null or whitespace emailType leaves the EmailType key out entirely.
        if (!string.IsNullOrWhiteSpace(emailType))
        {
            parameters["EmailType"] = emailType;
        }
    }

    /// <summary>
    /// Paramètres de la commande getList (tous les domaines du compte — <c>ListType</c>=<c>ALL</c>), paginée
    /// via <paramref name="page"/> de <see cref="DomainListPageSize"/> entrées.
    /// </summary>
    public static void AppendDomainListParameters(Dictionary<string, string> parameters, int page)
    {
        parameters["ListType"] = "ALL";
        parameters["Page"] = page.ToString();
        // The caller derives the page count from TotalItems. For example, 250 domains with 100 per
        // page need pages 1, 2 and 3.
        parameters["PageSize"] = DomainListPageSize.ToString();
    }

    /// <summary>
    /// L'UNIQUE fonction qui fait des appels http — toutes les commandes passent par elle.
    /// POST en x-www-form-urlencoded ; les <c>parameters</c> sont déjà les clés de l'API (ApiUser/ApiKey/
    /// UserName/ClientIp/Command/SLD/TLD/…). <c>HttpClient.Timeout</c> = `Timeout.InfiniteTimeSpan` ; la limite
    /// totale de l'appel est <paramref name="timeout"/> via un CancellationTokenSource (aucune limite si ≤ 0).
    /// Dépassement -> réponse <c>TimedOut</c>. Corps non XML (ex. IP non whitelistée) -> Status vide, Xml null.
    /// Erreur de connexion -> <see cref="CliException"/>.
    /// </summary>
    public static NamecheapResponse Execute(
        string url, IReadOnlyDictionary<string, string> parameters, TimeSpan timeout)
    {
        // Only absolute http/https URLs are accepted, so a relative or other-scheme endpoint fails
        // here before any network call.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new CliException(ExitCodes.UsageError, $"endpoint invalide : {url}");
        }

        // An infinite HttpClient timeout leaves cts as the only time limit. A built-in timeout
        // would throw while cts is not cancelled, so the catch filter below would not treat it as
        // TimedOut.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new FormUrlEncodedContent(parameters),
        };
        request.Headers.TryAddWithoutValidation("User-Agent", "dns-client");

        // With timeout ≤ 0 the token never cancels, so the call can wait indefinitely.
        using var cts = timeout > TimeSpan.Zero
            ? new CancellationTokenSource(timeout)
            : new CancellationTokenSource();

        // DurationMs covers the send, the body read and the XML parse, but not building the
        // request.
        var sw = Stopwatch.StartNew();
        try
        {
            // ResponseContentRead buffers the whole body inside Send, so the download also counts
            // against the timeout.
            using var response = http.Send(
                request, HttpCompletionOption.ResponseContentRead, cts.Token);
            using var stream = response.Content.ReadAsStream(cts.Token);
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            // The HTTP status code is not checked here. The envelope is parsed for every status,
            // and the caller must inspect both.
            var (status, errors, xml) = ParseEnvelope(body);
            return new NamecheapResponse(
                (int)response.StatusCode, response.ReasonPhrase, body, status, errors, xml,
                sw.ElapsedMilliseconds, TimedOut: false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The filter limits TimedOut to cancellations of this cts. Any other
            // OperationCanceledException propagates to the caller.
            return new NamecheapResponse(
                null, null, "", "", new List<string>(), null, sw.ElapsedMilliseconds, TimedOut: true);
        }
        catch (HttpRequestException e)
        {
            // Only HttpRequestException becomes ConnectionError. Other exceptions propagate
            // unchanged.
            throw new CliException(ExitCodes.ConnectionError, $"erreur de connexion http ({uri.Host}) : {e.Message}");
        }
    }

    /// <summary>
    /// Parse un corps réponse namecheap en XML : attribut <c>Status</c> (OK/ERROR) de la racine, et collecte
    /// du texte de tous les éléments <c>Error</c> (préfixé de l'attribut <c>Number</c> s'il existe).
    /// Un corps qui n'est pas du XML -> status vide, <c>Xml</c> null.
    /// </summary>
    private static (string Status, List<string> Errors, XDocument? Xml) ParseEnvelope(string body)
    {
        XDocument xml;
        try
        {
            // Any parse failure, including an empty body, gives an empty status, no errors and a
            // null Xml.
            xml = XDocument.Parse(body);
        }
        catch (Exception)
        {
            return ("", new List<string>(), null);
        }

        // A missing root or a missing Status attribute gives "".
        var status = xml.Root?.Attribute("Status")?.Value ?? "";
        // Error elements are matched at any depth, case-insensitively and ignoring namespace.
        // Number="1" with text "x" gives "1 : x". Messages that end up empty are dropped.
        var errors = xml.Descendants()
            .Where(e => e.Name.LocalName.Equals("Error", StringComparison.OrdinalIgnoreCase))
            .Select(e =>
            {
                var number = e.Attribute("Number")?.Value;
                return string.IsNullOrEmpty(number) ? e.Value.Trim() : $"{number} : {e.Value.Trim()}";
            })
            .Where(message => message.Length > 0)
            .ToList();

        return (status, errors, xml);
    }

    /// <summary>
    /// Extrait la réponse getHosts (`&lt;DomainDNSGetHostsResult EmailType=".." IsUsingOurDNS=".."&gt;`, éléments
    /// enfants `&lt;host&gt;`) : les <see cref="DnsRecord"/> puis EmailType et IsUsingOurDNS. Type en majuscules,
    /// nom en minuscules, TTL 1799 si absent, MXPref lu seulement pour les MX.
    /// </summary>
    /// <returns>(enregistrements, EmailType ou null, IsUsingOurDNS)</returns>
    public static (List<DnsRecord> Records, string? EmailType, bool IsUsingOurDns) ParseHosts(XDocument xml)
    {
        // Only the first result element is read. If it is missing, the records are empty,
        // EmailType is null and IsUsingOurDns is true.
        var result = xml.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.Equals("DomainDNSGetHostsResult", StringComparison.OrdinalIgnoreCase));
        var emailType = result?.Attribute("EmailType")?.Value;
        // DNS géré ailleurs uniquement si "false" exact (insensible à la casse)
        var isUsingOurDns = !string.Equals(result?.Attribute("IsUsingOurDNS")?.Value, "false", StringComparison.OrdinalIgnoreCase);

        // Only direct children of the result element are read, not nested hosts.
        var records = (result?.Elements() ?? Array.Empty<XElement>())
            .Where(e => e.Name.LocalName.Equals("host", StringComparison.OrdinalIgnoreCase))
            .Select(e => new DnsRecord
            {
                Type = (e.Attribute("Type")?.Value ?? "").ToUpperInvariant(),
                Name = (e.Attribute("Name")?.Value ?? "").ToLowerInvariant(),
                Value = e.Attribute("Address")?.Value ?? "",
                Ttl = int.TryParse(e.Attribute("TTL")?.Value, out var ttl) ? ttl : DnsRecord.DefaultTtl,
                MxPref = e.Attribute("Type")?.Value?.Equals("MX", StringComparison.OrdinalIgnoreCase) == true
                         && int.TryParse(e.Attribute("MXPref")?.Value, out var pref) ? pref : null,
                HostId = e.Attribute("HostId")?.Value,
            })
            .ToList();
        // A whitespace EmailType is normalised to null.
        return (records, string.IsNullOrWhiteSpace(emailType) ? null : emailType, isUsingOurDns);
    }

    /// <summary>
    /// Lit l'attribut <c>IsSuccess</c> de l'élément <c>DomainDNSSetHostsResult</c> de la réponse setHosts.
    /// </summary>
    public static bool ParseSetResult(XDocument xml)
        => xml.Descendants()
            .Where(e => e.Name.LocalName.Equals("DomainDNSSetHostsResult", StringComparison.OrdinalIgnoreCase))
            .Any(e => string.Equals(e.Attribute("IsSuccess")?.Value, "true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Parse la réponse getList (liste paginée de tous les domaines du compte). Éléments
    /// <c>Domain</c> -> DomainInfo (Created/Expires/IsOurDNS/…) ; <c>TotalItems</c> -> total global
    /// (permet à l'appelant de décider si une page supplémentaire est requise).
    /// </summary>
    /// <returns>(domaines de la page, TotalItems)</returns>
    public static (List<DomainInfo> Items, int TotalItems) ParseDomainList(XDocument xml)
    {
        var result = xml.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.Equals("DomainGetListResult", StringComparison.OrdinalIgnoreCase));
        // Domains whose Name is missing or empty are dropped after mapping.
        var items = (result?.Elements() ?? Array.Empty<XElement>())
            .Where(e => e.Name.LocalName.Equals("Domain", StringComparison.OrdinalIgnoreCase))
            .Select(e => new DomainInfo
            {
                Name = (e.Attribute("Name")?.Value ?? "").ToLowerInvariant(),
                Id = e.Attribute("ID")?.Value,
                User = e.Attribute("User")?.Value,
                CreatedAt = DomainInfo.NormalizeDate(e.Attribute("Created")?.Value),
                ExpiresAt = DomainInfo.NormalizeDate(e.Attribute("Expires")?.Value),
                IsExpired = IsTrue(e.Attribute("IsExpired")?.Value),
                IsLocked = IsTrue(e.Attribute("IsLocked")?.Value),
                AutoRenew = IsTrue(e.Attribute("AutoRenew")?.Value),
                WhoisGuard = e.Attribute("WhoisGuard")?.Value,
                IsPremium = IsTrue(e.Attribute("IsPremium")?.Value),
                IsOurDns = IsTrue(e.Attribute("IsOurDNS")?.Value),
            })
            .Where(d => d.Name.Length > 0)
            .ToList();
        // The first TotalItems anywhere in the document is used. If it is absent or unparseable,
        // the total is 0.
        var total = xml.Descendants()
            .Where(e => e.Name.LocalName.Equals("TotalItems", StringComparison.OrdinalIgnoreCase))
            .Select(e => int.TryParse(e.Value.Trim(), out var n) ? n : 0)
            .FirstOrDefault();
        return (items, total);
    }

    /// <summary>
    /// Null or anything other than "true" (case-insensitive) is false.
    /// </summary>
    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
