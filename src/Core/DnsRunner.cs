namespace DnsClient.Console.Core;

/// <summary>The entries of a zone read by getHosts, with the call that read them.</summary>
public sealed record HostsSnapshot(
    ProviderCall Call, bool TimedOut, List<string> Errors, List<DnsRecord> Records, string? EmailType, bool IsUsingOurDns);

/// <summary>The outcome of a setHosts call.</summary>
public sealed record SetHostsOutcome(ProviderCall Call, bool TimedOut, List<string> Errors);

/// <summary>The domains of an account read by getList, page after page, with one call per page.</summary>
public sealed record DomainsSnapshot(
    List<ProviderCall> Calls, bool TimedOut, List<string> Errors, List<DomainInfo> Domains, int TotalItems);

/// <summary>
/// The provider operations of the commands: each call goes through NamecheapDns, is recorded in the
/// debug log and yields one ProviderCall; the provider's errors come back with the API key masked.
/// </summary>
public static class DnsRunner
{
    /*****************************************************************************
     * @brief   Reads every entry of a zone's domain (getHosts).
     * @param   zone: the zone, as named by the user (debug log context).
     * @return  The entries, the zone's email type and whether it uses the provider's DNS.
     *****************************************************************************/
    public static HostsSnapshot GetHosts(string zone, AccountConfig account, string domain, AccountCredential credential, TimeSpan timeout)
    {
        var parameters = NamecheapDns.BuildParameters(account, credential, NamecheapDns.GetHostsCommand, domain);
        var (response, call, errors) = Send(zone, account, credential, parameters, timeout);

        // On timeout or error, Records is empty and IsUsingOurDns is true by default, so neither
        // means anything until TimedOut and Errors are checked.
        if (response.TimedOut || errors.Count > 0)
            return new HostsSnapshot(call, response.TimedOut, errors, [], null, true);

        // Send returns no errors and no timeout only when the status was OK, so Xml is read only
        // from an OK reply.
        var (records, emailType, isUsingOurDns) = NamecheapDns.ParseHosts(response.Xml!);
        return new HostsSnapshot(call, false, errors, records, emailType, isUsingOurDns);
    }

    /*****************************************************************************
     * @brief   Replaces the whole entry set of a zone's domain (setHosts).
     * @param   records: every entry the zone must hold afterwards.
     * @return  The outcome — an error unless the provider reports IsSuccess="true".
     *****************************************************************************/
    public static SetHostsOutcome SetHosts(string zone, AccountConfig account, string domain, AccountCredential credential,
                                           IReadOnlyList<DnsRecord> records, string? emailType, TimeSpan timeout)
    {
        var parameters = NamecheapDns.BuildParameters(account, credential, NamecheapDns.SetHostsCommand, domain);
        // setHosts replaces the whole set, so records must list every entry the zone keeps, not
        // only the ones changed.
        NamecheapDns.AppendHostParameters(parameters, records, emailType);
        var (response, call, errors) = Send(zone, account, credential, parameters, timeout);

        // Timeouts and provider errors already fill the outcome; this adds an error only for an OK
        // reply that lacks IsSuccess="true".
        if (!response.TimedOut && errors.Count == 0 && !NamecheapDns.ParseSetResult(response.Xml!))
            errors.Add("setHosts non confirmé par le fournisseur (IsSuccess différent de true).");

        return new SetHostsOutcome(call, response.TimedOut, errors);
    }

    /*****************************************************************************
     * @brief   Reads every domain of an account (getList), page after page, until TotalItems are
     *          read or a page comes back empty; stops at the first timeout or error.
     * @param   account: the account, qualified (debug log context).
     * @return  The domains read, with one call per page.
     *****************************************************************************/
    public static DomainsSnapshot GetDomains(string account, AccountConfig config, AccountCredential credential, TimeSpan timeout)
    {
        var calls = new List<ProviderCall>();
        var domains = new List<DomainInfo>();
        var total = 0;

        // Pages start at 1; the loop ends only through the returns below.
        for (var page = 1; ; page++)
        {
            // A new parameter dictionary is built for each page, so each call carries only its own
            // page number.
            var parameters = NamecheapDns.BuildParameters(config, credential, NamecheapDns.GetListCommand);
            NamecheapDns.AppendDomainListParameters(parameters, page);
            var (response, call, errors) = Send(account, config, credential, parameters, timeout);
            calls.Add(call);

            // A failure on a later page still returns the domains and calls of the earlier pages.
            if (response.TimedOut || errors.Count > 0)
                return new DomainsSnapshot(calls, response.TimedOut, errors, domains, total);

            var (items, totalItems) = NamecheapDns.ParseDomainList(response.Xml!);
            domains.AddRange(items);
            // TotalItems is taken from the latest page read.
            total = totalItems;

            // An empty page also stops the loop, so it cannot run forever when TotalItems exceeds
            // what the pages return. A TotalItems of 0 stops after the first page. If TotalItems
            // is 45 and pages hold 20, three calls are made: 20, 40, then 45 read.
            if (items.Count == 0 || domains.Count >= total)
                return new DomainsSnapshot(calls, false, errors, domains, total);
        }
    }

    /*****************************************************************************
     * @brief   Executes one provider command and records it in the debug log.
     * @return  The response, its ProviderCall and its errors, the API key masked: the provider's
     *          own errors, or one naming the HTTP status when the reply is not OK and holds none.
     *****************************************************************************/
    private static (NamecheapResponse Response, ProviderCall Call, List<string> Errors) Send(
        string context, AccountConfig account, AccountCredential credential, Dictionary<string, string> parameters, TimeSpan timeout)
    {
        string url = NamecheapDns.Endpoint(account);
        string command = parameters["Command"];
        // The call is logged before its errors are looked at, so failed and timed-out calls also
        // appear in the debug log.
        var response = NamecheapDns.Execute(url, parameters, timeout);
        DnsDebugLog.RecordCall($"{command} {context}", account.Provider, url, parameters, response, credential);

        var call = new ProviderCall(command, response.StatusCode, response.DurationMs, response.TimedOut);
        var errors = new List<string>();

        // A timed-out response yields no errors here; callers rely on TimedOut instead. The "OK"
        // check ignores case.
        if (!response.TimedOut && !string.Equals(response.Status, "OK", StringComparison.OrdinalIgnoreCase))
        {
            // Each provider message is masked with the credential before it leaves this method.
            errors.AddRange(response.Errors.Select(error => SecretMasker.MaskIn(error, credential)));

            // A non-OK reply with no messages still gets one error, so callers can treat
            // errors.Count > 0 as failure.
            if (errors.Count == 0)
                errors.Add($"réponse inattendue du fournisseur (http {response.StatusCode} {response.ReasonPhrase}).");
        }

        return (response, call, errors);
    }
}
