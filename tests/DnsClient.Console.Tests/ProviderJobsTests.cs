/*
 * Runs the record, zone test and account domains commands of the built program against a
 * NamecheapApi process started for each test. The constructor declares account main with the key
 * that process accepts and zone web on example.com, and Dispose kills the process. Most tests
 * first allow every operation on web, because a command that no rule covers stops with 253.
 * Results are read back through record list, the debug log under .log/dns-client and the session
 * journal, so each test checks the exit code as well as what the provider ends up holding.
 */
using System.Text.Json;

namespace DnsClient.Console.Tests;

/// <summary>The provider jobs, run through the built program against the Namecheap stand-in.</summary>
public sealed class ProviderJobsTests : IDisposable
{
    private readonly Cli _cli = new();
    /// <summary>
    /// Each test gets its own stub process serving example.com and example.org on a port that was
    /// free when it started.
    /// </summary>
    private readonly NamecheapStub _stub = new("example.com", "example.org");

    public ProviderJobsTests()
    {
        _cli.AddAccount("main", NamecheapStub.ApiKey, _stub.Endpoint);
        _cli.Run("zone", "add", "web", "--account", "main", "--domain", "example.com");
    }

    public void Dispose() => _stub.Dispose();

    /// <summary>
    /// Allows every operation on every record of web; without it, record commands stop with 253.
    /// </summary>
    private void AllowAll() => Assert.Equal(0, _cli.Run("policy", "allow", "web", "*", "*").Code);

    private void Add(string type, string name, string value, params string[] options)
        => Assert.Equal(0, _cli.Run(["record", "add", "--zone", "web", "--type", type, "--name", name, "--value", value, .. options]).Code);

    private string List() => _cli.Run("record", "list", "--zone", "web").Out;

    /// <summary>
    /// Single fails the test unless exactly one dns-debug log file was written under
    /// .log/dns-client.
    /// </summary>
    private string DebugLog() => File.ReadAllText(
        Directory.GetFiles(Path.Combine(_cli.WorkDir, ".log/dns-client"), "dns-debug-*.log").Single());

    [Fact]
    public void Record_list_filters_by_type_and_name_and_prints_json()
    {
        AllowAll();
        Add("A", "www", "192.0.2.1");
        Add("A", "api", "192.0.2.2");
        Add("TXT", "www", "hello");

        var text = _cli.Run("record", "list", "--zone", "web", "--type", "a", "--name", "WWW");
        Assert.Equal(0, text.Code);
        // The type and name filters ignore case: a and WWW select the A entry www, printed with
        // ttl 1799 although no --ttl was given.
        Assert.Equal("A      www                      192.0.2.1  [ttl 1799]", text.Out.Trim());

        var json = JsonDocument.Parse(_cli.Run("record", "list", "--zone", "web", "--type", "A", "--json").Out).RootElement;
        // record_count is 3 while the --type A filter keeps two records, so it counts every entry
        // of the zone; the two values are expected api first, then www, which is not the order
        // they were added in.
        Assert.Equal(3, json.GetProperty("record_count").GetInt32());
        Assert.Equal(["192.0.2.2", "192.0.2.1"], json.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("value").GetString()));
    }

    [Fact]
    public void Record_add_A_TXT_and_MX_aligning_the_email_type()
    {
        AllowAll();
        Add("A", "www", "192.0.2.1", "--ttl", "300");
        Add("TXT", "@", "v=spf1 -all");

        var mx = _cli.Run("record", "add", "--zone", "web", "--type", "MX", "--name", "@", "--value", "mail.example.com", "--mx-pref", "5");

        Assert.Equal(0, mx.Code);
        // The zone's email type starts as NONE; adding an MX entry switches it to MX, reports this
        // on stderr and sends EmailType MX with setHosts, as the debug log shows.
        Assert.Contains("type de courriel de la zone ajusté : NONE → MX", mx.Err);
        Assert.Contains(">>> PARAM: EmailType: MX", DebugLog());
        // Only the A entry added with --ttl 300 has that ttl, the others show 1799, and the MX
        // entry keeps mx-pref 5.
        Assert.Equal(
            "MX     @                        mail.example.com  [ttl 1799  mx-pref 5]\n" +
            "TXT    @                        v=spf1 -all  [ttl 1799]\n" +
            "A      www                      192.0.2.1  [ttl 300]\n", List());
    }

    [Fact]
    public void Record_update_changes_value_and_ttl_old_value_picks_among_several()
    {
        AllowAll();
        Add("A", "www", "192.0.2.1");
        // With a single A entry www, update needs no --old-value and changes both the value and
        // the ttl.
        Assert.Equal(0, _cli.Run("record", "update", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.9", "--ttl", "600").Code);
        Add("A", "www", "192.0.2.2");

        var ambiguous = _cli.Run("record", "update", "--zone", "web", "--type", "A", "--name", "www", "--ttl", "120");
        // With two A entries www, update without --old-value stops with 2 and lists the candidate
        // values in its error.
        Assert.Equal(2, ambiguous.Code);
        Assert.Contains("préciser --old-value parmi : 192.0.2.9 | 192.0.2.2", ambiguous.Err);

        Assert.Equal(0, _cli.Run("record", "update", "--zone", "web", "--type", "A", "--name", "www", "--old-value", "192.0.2.2", "--ttl", "120").Code);
        Assert.Equal(
            "A      www                      192.0.2.2  [ttl 120]\n" +
            "A      www                      192.0.2.9  [ttl 600]\n", List());
    }

    [Fact]
    public void Record_delete_one_and_value_among_several()
    {
        AllowAll();
        Add("TXT", "@", "keep");
        Add("A", "api", "192.0.2.1");
        Add("A", "www", "192.0.2.1");
        Add("A", "www", "192.0.2.2");

        // The single A entry api is deleted without --value, while the two entries www make the
        // same command stop with 2 until --value picks one.
        Assert.Equal(0, _cli.Run("record", "delete", "--zone", "web", "--type", "A", "--name", "api").Code);
        var ambiguous = _cli.Run("record", "delete", "--zone", "web", "--type", "A", "--name", "www");
        Assert.Equal(2, ambiguous.Code);
        Assert.Equal(0, _cli.Run("record", "delete", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.1").Code);

        Assert.Equal(
            "TXT    @                        keep  [ttl 1799]\n" +
            "A      www                      192.0.2.2  [ttl 1799]\n", List());
    }

    [Fact]
    public void Deny_gives_254_and_calls_nothing()
    {
        _cli.Run("policy", "deny", "web", "add", "*");

        var result = _cli.Run("record", "add", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.1");

        Assert.Equal(254, result.Code);
        // No debug log file exists anywhere under the work directory, so the denied command never
        // called the provider.
        Assert.Empty(Directory.GetFiles(_cli.WorkDir, "dns-debug-*.log", SearchOption.AllDirectories));
    }

    [Fact]
    public void No_rule_gives_253_with_hints_and_once_runs_without_persisting()
    {
        var unknown = _cli.Run("record", "add", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.1");
        Assert.Equal(253, unknown.Code);
        // The refusal on stderr suggests the policy allow command to run, with the zone qualified
        // as default/web and the record quoted.
        Assert.Contains("dns-client policy allow default/web add \"A:www\"", unknown.Err);

        // --once lets this one command through; the check below still gives 253, so no rule was
        // saved, and record list --once also runs.
        var once = _cli.Run("record", "add", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.1", "--once");
        Assert.Equal(0, once.Code);

        Assert.Equal(253, _cli.Run("policy", "check", "web", "add", "A:www").Code);
        Assert.Equal("A      www                      192.0.2.1  [ttl 1799]\n",
            _cli.Run("record", "list", "--zone", "web", "--once").Out);
    }

    [Fact]
    public void Zone_test_reads_the_zone_and_counts_its_entries()
    {
        AllowAll();
        Add("A", "www", "192.0.2.1");

        var result = _cli.Run("zone", "test", "web");

        Assert.Equal(0, result.Code);
        // zone test reads the zone and reports the one entry added before.
        Assert.Contains("réponse  : 1 entrée(s)", result.Out);
    }

    [Fact]
    public void Account_domains_pages_through_the_list_as_text_and_json()
    {
        // A second stub holding 101 domains makes getList return a second page; GetDomains keeps
        // asking until the domains read reach TotalItems.
        using var large = new NamecheapStub(Enumerable.Range(0, 101).Select(i => $"d{i:000}.example").ToArray());
        _cli.AddAccount("large", NamecheapStub.ApiKey, large.Endpoint);

        var text = _cli.Run("account", "domains", "large");
        Assert.Equal(0, text.Code);
        // The summary with the domain and page counts goes to stderr, and the domain lines go to
        // stdout.
        Assert.Contains("101 domaine(s) accessible(s) (2 page(s)", text.Err);
        Assert.Matches(@"^d000\.example +expire : \d{4}-\d\d-\d\d  \[dns namecheap\]", text.Out);

        var json = JsonDocument.Parse(_cli.Run("account", "domains", "main", "--json").Out).RootElement;
        // total_items is 2 for main's stub, the domains keep the order the stub was given, and
        // created_at holds only the date.
        Assert.Equal(2, json.GetProperty("total_items").GetInt32());
        Assert.Equal("example.org", json.GetProperty("domains")[1].GetProperty("name").GetString());
        Assert.Matches(@"^\d{4}-\d\d-\d\d$", json.GetProperty("domains")[1].GetProperty("created_at").GetString());
    }

    [Fact]
    public void Provider_calls_go_to_the_debug_log_key_redacted_and_operations_to_the_session_journal()
    {
        AllowAll();
        _cli.Run("session", "start", "s1");
        // The locale changes after the session starts, so the add runs under it, yet the debug log
        // header must still show the current UTC year in ISO form.
        _cli.Locale = "th_TH.UTF-8";

        Add("A", "www", "192.0.2.1");

        var log = DebugLog();
        Assert.Matches($@"^===== {DateTime.UtcNow.Year}-\d\d-\d\dT\d\d:\d\d:\d\dZ namecheap\.domains\.dns\.getHosts default/web \(namecheap\) =====", log);
        // An add first reads the zone with getHosts, then writes the whole entry set back with
        // setHosts, and both calls are logged.
        Assert.Contains("namecheap.domains.dns.setHosts default/web", log);
        Assert.Contains(">>> PARAM: ApiKey: [REDACTED]", log);
        // The API key shows only as [REDACTED] among the logged parameters and appears nowhere
        // else in the log.
        Assert.DoesNotContain(NamecheapStub.ApiKey, log);
        var journal = File.ReadAllLines(
            Directory.GetFiles(Path.Combine(_cli.WorkDir, ".log/dns-client/sessions"), "*-s1.jsonl").Single());
        var operation = JsonDocument.Parse(journal[^1]).RootElement;
        Assert.Equal("operation", operation.GetProperty("type").GetString());
        // The last journal line is the operation event, and it holds both provider calls.
        Assert.Equal(2, operation.GetProperty("calls").GetArrayLength());
    }

    [Fact]
    public void Add_of_an_existing_entry_gives_2_and_changes_nothing()
    {
        AllowAll();
        Add("A", "www", "192.0.2.1");

        var again = _cli.Run("record", "add", "--zone", "web", "--type", "A", "--name", "www", "--value", "192.0.2.1", "--ttl", "300");

        // Adding an entry with the same type, name and value gives 2 even with a different --ttl,
        // and the entry keeps ttl 1799.
        Assert.Equal(2, again.Code);
        Assert.Equal("A      www                      192.0.2.1  [ttl 1799]\n", List());
    }

    [Fact]
    public void Wrong_api_key_gives_1_with_the_provider_error_and_the_key_nowhere()
    {
        _cli.AddAccount("bad", "wr0ngkey", _stub.Endpoint);

        var result = _cli.Run("account", "domains", "bad");

        // With the wrong key, the provider's error number and message come back with exit code 1,
        // and the wrong key appears neither in the outputs nor in the debug log.
        Assert.Equal(1, result.Code);
        Assert.Contains("erreur du fournisseur : 1011102 : paramètre ApiKey refusé", result.Err);
        Assert.DoesNotContain("wr0ngkey", result.Out + result.Err + DebugLog());
    }

    [Fact]
    public void No_server_listening_gives_255()
    {
        // FreePort returns a port that no process was listening on at the time, so no server
        // answers at this endpoint.
        _cli.AddAccount("gone", "k", $"http://127.0.0.1:{NamecheapStub.FreePort()}/xml.response");
        _cli.Run("zone", "add", "lost", "--account", "gone", "--domain", "example.net");

        var result = _cli.Run("zone", "test", "lost");

        // The failed connection ends the command with 255 and an http connection error on stderr.
        Assert.Equal(255, result.Code);
        Assert.Contains("erreur de connexion http", result.Err);
    }
}
