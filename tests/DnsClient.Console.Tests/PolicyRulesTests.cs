/*
 * Checks, through the built program, how policy checks decide, which rules the policy commands
 * refuse and how a plain zone or account name is resolved among namespaces. The tests assert the
 * exit codes: 0 for an allowed check, 254 for a denied one, 253 when no rule applies, 252 for
 * refused input and 250 for an ambiguous name.
 */
namespace DnsClient.Console.Tests;

/// <summary>The rules the jobs rest on: policy evaluation, rule validation and name resolution.</summary>
public sealed class PolicyRulesTests
{
    private readonly Cli _cli = new();

    [Fact]
    public void Deny_wins_over_allow_and_no_rule_needs_approval()
    {
        _cli.Run("policy", "allow", "web", "*", "*");
        _cli.Run("policy", "deny", "web", "delete", "A:*");

        // The deny rule delete A:* overrides the universal allow for A entries only, so a TXT
        // entry still falls under the allow.
        Assert.Equal(254, _cli.Run("policy", "check", "web", "delete", "A:www").Code);
        Assert.Equal(0, _cli.Run("policy", "check", "web", "delete", "TXT:www").Code);

        var unknown = _cli.Run("policy", "check", "other", "list", "*");
        // A zone that no rule names gives 253, and the output starts with unknown.
        Assert.Equal(253, unknown.Code);
        Assert.StartsWith("unknown", unknown.Out);
    }

    [Fact]
    public void Glob_covers_the_whole_name_and_is_case_sensitive()
    {
        _cli.Run("policy", "allow", "w*b", "list", "*");

        Assert.Equal(0, _cli.Run("policy", "check", "web", "list", "*").Code);
        // The glob has to cover the whole name, so webx does not match w*b, and matching is
        // case-sensitive, so WEB does not match either.
        Assert.Equal(253, _cli.Run("policy", "check", "webx", "list", "*").Code);
        Assert.Equal(253, _cli.Run("policy", "check", "WEB", "list", "*").Code);
    }

    [Fact]
    public void Universal_allow_is_refused_and_not_written()
    {
        var result = _cli.Run("policy", "allow", "*", "*", "*");

        // An allow of every zone, operation and record is refused with 252 before anything is
        // written, so policies.json is never created.
        Assert.Equal(252, result.Code);
        Assert.False(File.Exists(Path.Combine(_cli.WorkDir, "cfg/default/policies.json")));
    }

    [Fact]
    public void Rule_already_in_the_other_list_is_refused()
    {
        _cli.Run("policy", "deny", "web", "update,add", "A:www");

        // The same operations in another order count as the same rule, so the allow is refused and
        // the deny stays in force.
        var result = _cli.Run("policy", "allow", "web", "add,update", "A:www");

        Assert.Equal(252, result.Code);
        Assert.Contains("la règle figure déjà dans la liste deny", result.Err);
        Assert.Equal(254, _cli.Run("policy", "check", "web", "add", "A:www").Code);
    }

    [Fact]
    public void Invalid_operation_or_record_type_is_a_usage_error()
    {
        Assert.Equal(252, _cli.Run("policy", "allow", "web", "add,rename", "*").Code);
        Assert.Equal(252, _cli.Run("policy", "check", "web", "rename", "*").Code);

        // No zone web is declared in this test, yet the error reported with 252 is the invalid
        // type SPF.
        var record = _cli.Run("record", "add", "--zone", "web", "--type", "SPF", "--name", "@", "--value", "v");
        Assert.Equal(252, record.Code);
        Assert.Contains("type d'entrée dns invalide : SPF", record.Err);
    }

    [Fact]
    public void Plain_name_in_two_namespaces_without_default_is_ambiguous_qualified_resolves()
    {
        _cli.AddAccount("lab/main", "k", "http://127.0.0.1:9/xml.response");
        _cli.AddAccount("prod/main", "k", "http://127.0.0.1:9/xml.response");
        _cli.Run("zone", "add", "web", "--account", "lab/main", "--domain", "example.com");
        _cli.Run("zone", "add", "web", "--account", "prod/main", "--domain", "example.org");

        var ambiguous = _cli.Run("zone", "remove", "web");
        // web exists in lab and in prod with none in default, so the plain name is refused with
        // 250 and both qualified names are offered.
        Assert.Equal(250, ambiguous.Code);
        Assert.Contains("lab/web ou prod/web", ambiguous.Err);

        Assert.Equal(0, _cli.Run("zone", "remove", "lab/web").Code);
        Assert.DoesNotContain("lab/web", _cli.Run("zone", "list").Out);
        Assert.Contains("prod/web", _cli.Run("zone", "list").Out);
    }

    [Fact]
    public void Default_namespace_wins_over_others()
    {
        _cli.AddAccount("main", "k", "http://127.0.0.1:9/xml.response");
        _cli.AddAccount("lab/main", "k", "http://127.0.0.1:9/xml.response");

        // main exists in default and in lab; the default one is taken, so the zone becomes
        // default/web.
        Assert.Equal(0, _cli.Run("zone", "add", "web", "--account", "main", "--domain", "example.com").Code);

        Assert.Contains("default/web  example.com  [compte : main (namecheap)]", _cli.Run("zone", "list").Out);
    }
}
