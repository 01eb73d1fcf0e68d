// Stand-in de l'API XML de Namecheap (namecheap.domains.dns.getHosts, namecheap.domains.dns.setHosts,
// namecheap.domains.getList), écrit d'après ce que NamecheapDns envoie et lit — ce n'est pas le service
// de Namecheap. Il sert un seul compte et ses domaines, sur 127.0.0.1, état en mémoire pour la durée du
// processus ; les domaines démarrent sans entrée.
//
//   dotnet run --project stubs/NamecheapApi -- --port 8080 --api-user U --api-key K
//              --client-ip 127.0.0.1 [--user-name N] --domain example.com [--domain example.org …]
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace NamecheapApi;

/// <summary>
/// Serves one account over HTTP: each POST to /xml.response is form-decoded, its ApiUser, ApiKey,
/// UserName and ClientIp fields are checked against the command-line values, and Command picks a
/// paged domain list, a host read or a host replacement, each answered by Ok or Error; setHosts
/// replaces a domain's whole host list, numbering hosts from one counter shared by all domains.
/// </summary>
public static class Program
{
    private sealed class Host
    {
        public required string HostId { get; init; }
        public required string Name { get; init; }
        public required string Type { get; init; }
        public required string Address { get; init; }
        public required string MxPref { get; init; }
        public required string Ttl { get; init; }
    }

    private sealed class Domain
    {
        public List<Host> Hosts { get; set; } = [];
        public string EmailType { get; set; } = "NONE";
    }

    private static readonly XNamespace Ns = "http://api.namecheap.com/xml.response";

    public static int Main(string[] args)
    {
        int port = 0;
        string? apiUser = null, apiKey = null, clientIp = null, userName = null;
        var domains = new SortedDictionary<string, Domain>(StringComparer.Ordinal);

        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                case "--api-user": apiUser = args[i + 1]; break;
                case "--api-key": apiKey = args[i + 1]; break;
                case "--client-ip": clientIp = args[i + 1]; break;
                case "--user-name": userName = args[i + 1]; break;
                case "--domain": domains[args[i + 1].ToLowerInvariant()] = new Domain(); break;
                default:
                    Console.Error.WriteLine("option inconnue : " + args[i]);
                    return 2;
            }
        }

        if (port == 0 || apiUser == null || apiKey == null || clientIp == null)
        {
            Console.Error.WriteLine("usage : NamecheapApi --port <n> --api-user <u> --api-key <k> --client-ip <ip> [--user-name <n>] --domain <d> …");
            return 2;
        }

        var account = new Dictionary<string, string>
        {
            ["ApiUser"] = apiUser,
            ["ApiKey"] = apiKey,
            ["UserName"] = userName ?? apiUser,
            ["ClientIp"] = clientIp,
        };
        var created = DateTime.UtcNow.Date;
        var nextHostId = 1;

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"stand-in namecheap à l'écoute sur http://127.0.0.1:{port}/xml.response");

        while (true)
        {
            var context = listener.GetContext();
            // Unlike the Namecheap API, which also takes GET requests with parameters in the query
            // string, this stub answers 404 to anything but POST and reads parameters only from
            // the request body.
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/xml.response")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            XElement reply;

            var command = form["Command"] ?? "";
            var mismatch = account.FirstOrDefault(pair => form[pair.Key] != pair.Value).Key;
            string domainName = $"{form["SLD"]}.{form["TLD"]}".ToLowerInvariant();

            if (mismatch != null)
            {
                reply = Error(1011102, $"paramètre {mismatch} refusé pour ce compte.");
            }
            else if (command == "namecheap.domains.getList")
            {
                int page = int.TryParse(form["Page"], out var p) && p > 0 ? p : 1;
                int size = int.TryParse(form["PageSize"], out var s) && s > 0 ? s : 20;
                var items = domains.Keys.Skip((page - 1) * size).Take(size).Select((name, index) => new XElement(Ns + "Domain",
                    new XAttribute("ID", (page - 1) * size + index + 1),
                    new XAttribute("Name", name),
                    new XAttribute("User", account["UserName"]),
                    new XAttribute("Created", created.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)),
                    new XAttribute("Expires", created.AddYears(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)),
                    new XAttribute("IsExpired", "false"),
                    new XAttribute("IsLocked", "false"),
                    new XAttribute("AutoRenew", "false"),
                    new XAttribute("WhoisGuard", "NOTPRESENT"),
                    new XAttribute("IsPremium", "false"),
                    new XAttribute("IsOurDNS", "true")));
                reply = Ok(command,
                    new XElement(Ns + "DomainGetListResult", items),
                    new XElement(Ns + "Paging",
                        new XElement(Ns + "TotalItems", domains.Count),
                        new XElement(Ns + "CurrentPage", page),
                        new XElement(Ns + "PageSize", size)));
            }
            else if (command is "namecheap.domains.dns.getHosts" or "namecheap.domains.dns.setHosts"
                     && !domains.ContainsKey(domainName))
            {
                reply = Error(2019166, $"domaine inconnu de ce compte : {domainName}.");
            }
            else if (command == "namecheap.domains.dns.getHosts")
            {
                var domain = domains[domainName];
                reply = Ok(command, new XElement(Ns + "DomainDNSGetHostsResult",
                    new XAttribute("Domain", domainName),
                    new XAttribute("EmailType", domain.EmailType),
                    new XAttribute("IsUsingOurDNS", "true"),
                    domain.Hosts.Select(host => new XElement(Ns + "host",
                        new XAttribute("HostId", host.HostId),
                        new XAttribute("Name", host.Name),
                        new XAttribute("Type", host.Type),
                        new XAttribute("Address", host.Address),
                        new XAttribute("MXPref", host.MxPref),
                        new XAttribute("TTL", host.Ttl)))));
            }
            else if (command == "namecheap.domains.dns.setHosts")
            {
                var domain = domains[domainName];
                var hosts = new List<Host>();
                for (var index = 1; form["HostName" + index] is { } name; index++)
                {
                    hosts.Add(new Host
                    {
                        HostId = (nextHostId++).ToString(CultureInfo.InvariantCulture),
                        Name = name,
                        Type = form["RecordType" + index] ?? "",
                        Address = form["Address" + index] ?? "",
                        MxPref = form["MXPref" + index] ?? "10",
                        Ttl = form["TTL" + index] ?? "1800",
                    });
                }
                domain.Hosts = hosts;
                domain.EmailType = form["EmailType"] ?? domain.EmailType;
                reply = Ok(command, new XElement(Ns + "DomainDNSSetHostsResult",
                    new XAttribute("Domain", domainName),
                    new XAttribute("IsSuccess", "true")));
            }
            else
            {
                reply = Error(1010101, $"commande inconnue : {command}.");
            }

            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private static XElement Ok(string command, params object[] content)
        => new(Ns + "ApiResponse", new XAttribute("Status", "OK"),
            new XElement(Ns + "Errors"),
            new XElement(Ns + "RequestedCommand", command.ToLowerInvariant()),
            new XElement(Ns + "CommandResponse", new XAttribute("Type", command), content));

    private static XElement Error(int number, string message)
        => new(Ns + "ApiResponse", new XAttribute("Status", "ERROR"),
            new XElement(Ns + "Errors", new XElement(Ns + "Error", new XAttribute("Number", number), message)));
}
