using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DnsClient.Console.Tests;

/// <summary>
/// The Namecheap API stand-in (stubs/NamecheapApi) started on a free loopback port for one test; it
/// serves the account bob / s3cret from 127.0.0.1 and the given domains.
/// </summary>
public sealed class NamecheapStub : IDisposable
{
    public const string ApiKey = "s3cret";

    private readonly Process _process;

    public NamecheapStub(params string[] domains)
    {
        // Stdout is redirected so the constructor can read the server's ready line.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NamecheapApi.dll"));
        foreach (var arg in new[] { "--port", FreePort().ToString(), "--api-user", "bob", "--api-key", ApiKey, "--client-ip", "127.0.0.1" })
            start.ArgumentList.Add(arg);
        foreach (var domain in domains)
        {
            start.ArgumentList.Add("--domain");
            start.ArgumentList.Add(domain);
        }

        _process = Process.Start(start)!;
        var ready = _process.StandardOutput.ReadLine() ?? "";
        Endpoint = ready[(ready.IndexOf("http://", StringComparison.Ordinal))..];
    }

    public string Endpoint { get; }

    /// <summary>A loopback port free at the time of the call.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped at once so the port is
        // left unbound.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
