namespace DnsClient.Console.Core;

/// <summary>
/// The file receiving provider HTTP exchanges for debugging: dns-debug-&lt;YYYY-MM-DD&gt;.log — one file
/// per day, under ConfigDirectory.LogRoot (the working directory's ".log/dns-client" tree). It records
/// the request (URL, parameters — the API key redacted, identifiers masked) and the response (status,
/// raw body — identifiers masked). The file exists only once a call has been recorded.
/// </summary>
public static class DnsDebugLog
{
    /// <summary>The log file's name for the current day — dns-debug-&lt;YYYY-MM-DD&gt;.log.</summary>
    public static string FileName => FormattableString.Invariant($"dns-debug-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>The path of the current day's debug log.</summary>
    public static string FilePath => Path.Combine(ConfigDirectory.LogRoot, FileName);

    /*****************************************************************************
     * @brief   Records one HTTP exchange in the debug log, identifiers masked.
     * @param   context: what is being done — provider operation, config validation…
     * @param   provider: the provider family whose API was called.
     * @param   url: the request URL.
     * @param   parameters: the request parameters, in order (name → value).
     * @param   response: the response received (or a timeout).
     * @param   credential: this account's identifiers, used to mask them in the parameters and the body.
     *****************************************************************************/
    public static void RecordCall(string context, DnsProviderEnum provider, string url,
                                  IReadOnlyDictionary<string, string> parameters, NamecheapResponse response, AccountCredential credential)
    {
        // The whole block is built before writing and appended in one call, so concurrent
        // exchanges never interleave inside a block.
        var block = new System.Text.StringBuilder();

        /* ----- EN-TÊTE : HORODATAGE UTC, CONTEXTE ET FOURNISSEUR ----- */
        block.Append("===== ").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
             .Append(context).Append(" (").Append(provider.ToString().ToLowerInvariant()).Append(") =====\n");
        block.Append(">>> REQUEST: POST ").Append(url).Append('\n');

        foreach (var (name, value) in parameters)
        {
            // ApiKey is matched case-insensitively and replaced entirely by the mask. Other
            // parameters only have this account's identifiers masked within their values.
            bool secretName = name.Equals("ApiKey", StringComparison.OrdinalIgnoreCase);
            string shown = secretName ? SecretMasker.Mask : SecretMasker.MaskIn(value, credential);
            block.Append(">>> PARAM: ").Append(name).Append(": ").Append(shown).Append('\n');
        }
        /* ----- LA RÉPONSE ----- */
        if (response.TimedOut)
        {
            // A timeout has no status or body, only the elapsed time.
            block.Append("<<< RESPONSE: (délai dépassé après ").Append(response.DurationMs).Append(" ms)\n");
        }
        else
        {
            block.Append("<<< RESPONSE: ").Append(response.StatusCode).Append(' ').Append(response.ReasonPhrase)
                 .Append(" (").Append(response.DurationMs).Append(" ms)\n");

            // An empty body omits the BODY section entirely.
            if (response.Body.Length > 0)
                block.Append("<<< BODY:\n").Append(SecretMasker.MaskIn(response.Body, credential)).Append('\n');
        }

        block.Append('\n');
        Append(block.ToString());
    }

    /// <summary>
    /// The lock serializes writers within this process only.
    /// </summary>
    private static readonly object Gate = new();

    /*****************************************************************************
     * @brief   Appends a block to the debug log file — a failure is reported, never fatal.
     * @param   text: the text to write.
     *****************************************************************************/
    private static void Append(string text)
    {
        try
        {
            lock (Gate)
            {
                // Re-created on every append, because LogRoot follows the current working
                // directory and the directory may have been removed. FilePath is also recomputed
                // per write from local time, while the header uses UTC. Near midnight a block can
                // therefore land in a file whose date differs from its header.
                Directory.CreateDirectory(ConfigDirectory.LogRoot);
                File.AppendAllText(FilePath, text);
            }
        }
        catch (Exception e)
        {
            // A journal failure must never abort the DNS operation being logged.
            Terminal.Diagnostic($"journal de debug dns impossible ({FilePath}) : {e.Message}");
        }
    }
}
