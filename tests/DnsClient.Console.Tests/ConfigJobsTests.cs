/*
 * Drives the built program through Cli for the commands that touch only local files: help, version
 * and readme output, policy rules, account and zone declarations, and sessions. Each test checks
 * the exit code, then the printed text, the --json output or the files written under the work
 * directory's cfg and .log/dns-client trees. Later runs in a test read what earlier runs wrote, so
 * the order of the runs inside a test matters, but tests share no state with one another.
 */
using System.Text.Json;

namespace DnsClient.Console.Tests;

/// <summary>The jobs that need no provider, each run through the built program.</summary>
public sealed class ConfigJobsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Cli and with it a fresh
    /// temporary work directory with no configuration, policies or logs.
    /// </summary>
    private readonly Cli _cli = new();

    [Fact]
    public void Help_version_and_readme_print_to_stdout()
    {
        var help = _cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("dns-client record add    --zone <nom>", help.Out);

        var version = _cli.Run("--version");
        Assert.Equal(0, version.Code);
        // The anchored pattern allows only trailing whitespace, such as the final newline, after
        // the three-part version.
        Assert.Matches(@"^dns-client \d+\.\d+\.\d+\s*$", version.Out);

        var readme = _cli.Run("--readme");
        Assert.Equal(0, readme.Code);
        Assert.StartsWith("# dns-client", readme.Out);
        Assert.Contains("dotnet test", readme.Out);
    }

    [Fact]
    public void Policy_allow_then_check_allows()
    {
        // The record pattern is given as a:WWW, yet the check of A:www allows and the saved file
        // holds A:www, so the type is stored upper-cased and the name lower-cased; an unqualified
        // zone name lands in the default namespace's policies.json.
        Assert.Equal(0, _cli.Run("policy", "allow", "web", "add,update", "a:WWW").Code);

        var check = _cli.Run("policy", "check", "web", "update", "A:www");
        Assert.Equal(0, check.Code);
        Assert.StartsWith("allow", check.Out);
        Assert.Contains("\"record\": \"A:www\"", _cli.ReadFile("cfg/default/policies.json"));
    }

    [Fact]
    public void Policy_remove_takes_the_rule_out()
    {
        _cli.Run("policy", "allow", "web", "list", "*");

        Assert.Equal(0, _cli.Run("policy", "remove", "web", "list", "*").Code);

        // Once the rule is gone, the check gives 253, the same code as any check that no rule
        // covers.
        Assert.Equal(253, _cli.Run("policy", "check", "web", "list", "*").Code);
    }

    [Fact]
    public void Policy_list_shows_each_namespace_as_text_and_json()
    {
        _cli.Run("policy", "allow", "web", "list", "*");
        _cli.Run("policy", "deny", "lab/web", "delete", "*");

        var text = _cli.Run("policy", "list");
        Assert.Equal(0, text.Code);
        // The rule for lab/web is filed under [lab], an empty list prints (vide), and the lines
        // are joined by bare newlines.
        Assert.Contains("[default]\nallow:\n  web  list  *\ndeny:\n  (vide)\n[lab]", text.Out);

        // In JSON each namespace is a property holding allow and deny arrays, each rule an object
        // with an operations array and a record pattern.
        var json = JsonDocument.Parse(_cli.Run("policy", "list", "--json").Out).RootElement;
        Assert.Equal("list", json.GetProperty("default").GetProperty("allow")[0].GetProperty("operations")[0].GetString());
        Assert.Equal("*", json.GetProperty("lab").GetProperty("deny")[0].GetProperty("record").GetString());
    }

    [Fact]
    public void Account_add_reads_the_key_on_stdin_and_stores_it_apart()
    {
        // The key arrives on stdin as the line k3y followed by a newline, and the stored key below
        // carries no newline.
        var result = _cli.RunWithInput("k3y\n", "account", "add", "main", "--provider", "namecheap",
            "--client-ip", "127.0.0.1", "--api-user", "bob", "--api-key-stdin", "--user-name", "alice");

        Assert.Equal(0, result.Code);
        var credentials = JsonDocument.Parse(_cli.ReadFile("cfg/default/credentials.json")).RootElement
            .GetProperty("credentials").GetProperty("main");
        Assert.Equal("k3y", credentials.GetProperty("api_key").GetString());
        Assert.Equal("alice", credentials.GetProperty("user_name").GetString());
        // The key and the user name go to credentials.json under credentials.main, in snake_case,
        // while config.json must not contain the key.
        Assert.DoesNotContain("k3y", _cli.ReadFile("cfg/default/config.json"));
    }

    [Fact]
    public void Account_list_shows_accounts_as_text_and_json()
    {
        _cli.AddAccount("lab/main", "k", "http://127.0.0.1:9/xml.response");

        var text = _cli.Run("account", "list");
        Assert.Equal(0, text.Code);
        // The account shows zones : 0 because no zone refers to lab/main yet.
        Assert.Contains("lab/main  [namecheap, client-ip : 127.0.0.1, zones : 0]", text.Out);

        var json = JsonDocument.Parse(_cli.Run("account", "list", "--json").Out).RootElement.GetProperty("lab/main");
        Assert.Equal("namecheap", json.GetProperty("provider").GetString());
        Assert.Equal("http://127.0.0.1:9/xml.response", json.GetProperty("endpoint").GetString());
    }

    [Fact]
    public void Account_remove_deletes_declaration_and_credentials()
    {
        _cli.AddAccount("main", "k3y", "http://127.0.0.1:9/xml.response");

        Assert.Equal(0, _cli.Run("account", "remove", "main").Code);

        Assert.Contains("(aucun compte déclaré)", _cli.Run("account", "list").Out);
        // Removing the account also takes its key out of credentials.json, and account list then
        // finds no account.
        Assert.DoesNotContain("k3y", _cli.ReadFile("cfg/default/credentials.json"));
    }

    [Fact]
    public void Zone_add_and_list_as_text_and_json()
    {
        _cli.AddAccount("main", "k", "http://127.0.0.1:9/xml.response");

        // The domain is given with upper-case letters and a trailing dot.
        Assert.Equal(0, _cli.Run("zone", "add", "web", "--account", "main", "--domain", "Example.COM.").Code);

        // The zone is listed as default/web with the domain lower-cased and the trailing dot gone.
        Assert.Contains("default/web  example.com  [compte : main (namecheap)]", _cli.Run("zone", "list").Out);
        var json = JsonDocument.Parse(_cli.Run("zone", "list", "--json").Out).RootElement.GetProperty("default/web");
        Assert.Equal("main", json.GetProperty("account").GetString());
        Assert.Equal("example.com", json.GetProperty("domain").GetString());
    }

    [Fact]
    public void Zone_remove_deletes_the_declaration()
    {
        _cli.AddAccount("main", "k", "http://127.0.0.1:9/xml.response");
        _cli.Run("zone", "add", "web", "--account", "main", "--domain", "example.com");

        Assert.Equal(0, _cli.Run("zone", "remove", "web").Code);

        Assert.Contains("(aucune zone déclarée)", _cli.Run("zone", "list").Out);
    }

    [Fact]
    public void Session_start_current_list_and_end()
    {
        var start = _cli.Run("session", "start", "s1");
        Assert.Equal(0, start.Code);
        // session start prints only the id it was given.
        Assert.Equal("s1", start.Out.Trim());

        Assert.Contains("session    : s1", _cli.Run("session", "current").Out);
        var current = JsonDocument.Parse(_cli.Run("session", "current", "--json").Out).RootElement;
        Assert.Equal("active", current.GetProperty("state").GetString());

        Assert.Equal(0, _cli.Run("session", "end", "s1").Code);

        Assert.Equal("(aucune session active)", _cli.Run("session", "current").Out.Trim());
        // An ended session stays in the list with state ended, and its journal, the one file
        // ending in -s1.jsonl, holds a session_ended event written on one line without spaces.
        Assert.Matches(@"^s1  ended ", _cli.Run("session", "list").Out);
        var list = JsonDocument.Parse(_cli.Run("session", "list", "--json").Out).RootElement;
        Assert.Equal("ended", list[0].GetProperty("state").GetString());
        Assert.Contains("\"type\":\"session_ended\"", File.ReadAllText(
            Directory.GetFiles(Path.Combine(_cli.WorkDir, ".log/dns-client/sessions"), "*-s1.jsonl").Single()));
    }

    [Fact]
    public void Session_ids_files_and_dates_keep_their_format_in_any_locale()
    {
        var year = DateTime.UtcNow.Year;
        // The start and the end run under two different locales, yet the id, the list line and the
        // journal checked below must still use plain digits, the current year and ISO UTC
        // timestamps.
        _cli.Locale = "th_TH.UTF-8";
        var id = _cli.Run("session", "start").Out.Trim();
        _cli.Locale = "fi_FI.UTF-8";
        _cli.Run("session", "end", id);

        // The id is the year followed by four digits, a dash, six digits, a dash and four
        // lower-case letters or digits; the year is read before the runs so it can go into the
        // patterns.
        Assert.Matches($@"^{year}\d{{4}}-\d{{6}}-[a-z0-9]{{4}}$", id);
        Assert.Matches($@"^{id}  ended    activité : {year}-\d\d-\d\dT\d\d:\d\d:\d\dZ", _cli.Run("session", "list").Out);
        var journal = Directory.GetFiles(Path.Combine(_cli.WorkDir, ".log/dns-client/sessions"), "*.jsonl").Single();
        // The journal file name is the year and ten more digits, then a dash and the id.
        Assert.Matches($@"^{year}\d{{10}}-{id}\.jsonl$", Path.GetFileName(journal));
        Assert.Matches(@"""at"":""\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ"",""type"":""session_ended""", File.ReadAllText(journal));
    }

    [Fact]
    public void Session_option_creates_then_reuses_until_ended()
    {
        // --session with a name not yet known starts that session, and the command it wraps still
        // succeeds.
        Assert.Equal(0, _cli.Run("--session", "work", "zone", "list").Code);
        Assert.Matches(@"^work  active ", _cli.Run("session", "list").Out);

        _cli.Run("session", "end", "work");

        var reused = _cli.Run("--session", "work", "zone", "list");
        // An ended session cannot be reused: the wrapped command stops with 252 and the error goes
        // to stderr.
        Assert.Equal(252, reused.Code);
        Assert.Contains("la session work est terminée", reused.Err);
    }

    [Fact]
    public void No_sessions_writes_nothing()
    {
        // With --no-sessions, session start still succeeds but no .log directory is created at
        // all.
        var start = _cli.Run("--no-sessions", "session", "start", "s1");

        Assert.Equal(0, start.Code);
        Assert.False(Directory.Exists(Path.Combine(_cli.WorkDir, ".log")));
        // The next run, made without the option, finds no session, so nothing of s1 was kept.
        Assert.Equal("(aucune session)", _cli.Run("session", "list").Out.Trim());
    }
}
