using System.Diagnostics;

namespace DnsClient.Console.Tests;

/// <summary>
/// Runs the built dns-client as a user does: a process of its own, in a temporary working directory
/// (its .log/dns-client tree), with --config-dir pointing at ./cfg there.
/// </summary>
public sealed class Cli
{
    /// <summary>
    /// Each instance gets its own temporary directory, so tests share no configuration, sessions or
    /// logs.
    /// </summary>
    public string WorkDir { get; } = Directory.CreateTempSubdirectory("dns-client-").FullName;

    /// <summary>The locale the program runs under (LC_ALL), or null for the inherited one.</summary>
    public string? Locale { get; set; }

    public (int Code, string Out, string Err) Run(params string[] args) => RunWithInput("", args);

    public (int Code, string Out, string Err) RunWithInput(string stdin, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = WorkDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Runs the dns-client.dll found next to the test assembly, so the program must be built
        // into the test output.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dns-client.dll"));
        start.ArgumentList.Add("--config-dir");
        // "cfg" is relative, so it resolves under WorkDir.
        start.ArgumentList.Add("cfg");
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        // Inherited variables are removed so the caller's environment cannot redirect the
        // configuration or disable sessions.
        start.Environment.Remove("DNSCLIENT_HOME");
        start.Environment.Remove("DNSCLIENT_NO_SESSIONS");
        if (Locale != null)
            start.Environment["LC_ALL"] = Locale;

        using var process = Process.Start(start)!;
        // stdin is written and closed first, so a program reading to the end of stdin does not
        // wait.
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        // stdout is read asynchronously while stderr is drained, so neither pipe fills and blocks
        // the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>Declares an account whose API key comes on stdin, as `account add` reads it.</summary>
    public void AddAccount(string name, string apiKey, string endpoint)
        => Assert.Equal(0, RunWithInput(apiKey + "\n", "account", "add", name, "--provider", "namecheap",
            "--client-ip", "127.0.0.1", "--api-user", "bob", "--api-key-stdin", "--endpoint", endpoint).Code);

    public string ReadFile(string relativePath) => File.ReadAllText(Path.Combine(WorkDir, relativePath));
}
