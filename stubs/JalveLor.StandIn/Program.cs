// STAND-IN, not part of JalveLor Client. It plays the servers the client talks to, which this
// project can't have: a JalveLor server (GET /api/health, its pages and the kept sign-in cookie
// jalvelor_keep), the LAN discovery responder (UDP, "CVMSDISC1\n" + a 16-hex nonce), the
// service's local-server note, and a Connect Cloud lab (sign-in, GET /api/systems, system pages).
// Start: dotnet run --project stubs/JalveLor.StandIn -- [--port 4186] [--discovery-port 47186]
//        [--cloud-port 4187] [--name NAME] [--note PATH]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Server.Kestrel.Core;

await using var standIn = await StandIn.StartAsync(args);
Console.WriteLine($"JalveLor server    https://localhost:{standIn.Port}/  certificate SHA-256 {standIn.Fingerprint}");
Console.WriteLine($"Discovery          udp port {standIn.DiscoveryPort}, {standIn.SystemId} \"{standIn.Name}\" {standIn.Version}");
Console.WriteLine($"Connect Cloud lab  http://localhost:{standIn.CloudPort}/");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

public sealed class StandIn : IAsyncDisposable
{
    public const string KeepCookie = "jalvelor_keep";
    public const string SessionCookie = "cloud_session";

    private readonly HashSet<string> _keeps = [];
    private readonly HashSet<string> _sessions = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly List<WebApplication> _apps = [];
    private UdpClient? _udp;

    public int Port { get; private set; }
    public int CloudPort { get; private set; }
    public int DiscoveryPort { get; private set; }
    public string Fingerprint { get; private set; } = "";
    public string SystemId { get; private set; } = "";
    public string Name { get; private set; } = "";
    public string Version { get; } = typeof(StandIn).Assembly.GetName().Version!.ToString(3);

    /// <summary>Starts every part; a port of 0 takes a free one (the properties say which).</summary>
    public static async Task<StandIn> StartAsync(string[] args)
    {
        string Arg(string name, string fallback) =>
            Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

        var s = new StandIn { Name = Arg("--name", "JalveLor stand-in") };
        // Kept beside the program and reused; delete it for a new certificate.
        var cert = Certificate(Path.Combine(AppContext.BaseDirectory, "standin-localhost.pfx"));
        s.Fingerprint = Convert.ToHexStringLower(SHA256.HashData(cert.RawData));
        s.SystemId = "sys_" + s.Fingerprint[..16];

        var server = App(k => k.ListenAnyIP(int.Parse(Arg("--port", "4186")), l => l.UseHttps(cert)));
        server.MapGet("/api/health", () => Results.Json(new { ok = true, version = s.Version }));
        server.MapGet("/", (HttpContext c) => Page(s.Name, s.Has(s._keeps, c, KeepCookie)
            ? "<p>Signed in.</p><form method=post action=/signout><button>Sign out</button></form>"
            : "<p>Not signed in.</p><form method=post action=/signin><button>Sign in</button></form>"));
        server.MapPost("/signin", (HttpContext c) =>
        {
            var value = s.NewSecret(s._keeps);
            c.Response.Cookies.Append(KeepCookie, value, new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddDays(30), HttpOnly = true, Secure = true, Path = "/",
            });
            return Results.Redirect("/");
        });
        server.MapPost("/signout", (HttpContext c) =>
        {
            lock (s._keeps) s._keeps.Remove(c.Request.Cookies[KeepCookie] ?? "");
            c.Response.Cookies.Delete(KeepCookie, new CookieOptions { HttpOnly = true, Secure = true, Path = "/" });
            return Results.Redirect("/");
        });

        var cloud = App(k => k.Listen(IPAddress.Loopback, int.Parse(Arg("--cloud-port", "4187"))));
        cloud.MapGet("/", (HttpContext c) => s.Has(s._sessions, c, SessionCookie)
            ? Page("Connect Cloud", $"<p><a href=/systems/{s.SystemId}>{WebUtility.HtmlEncode(s.Name)}</a> online</p>")
            : Results.Redirect("/signin"));
        cloud.MapGet("/signin", () => Page("Connect Cloud",
            "<form method=post action=/signin><button>Sign in to Connect Cloud</button></form>"));
        cloud.MapPost("/signin", (HttpContext c) =>
        {
            c.Response.Cookies.Append(SessionCookie, s.NewSecret(s._sessions), new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Redirect("/");
        });
        cloud.MapGet("/api/systems", (HttpContext c) => s.Has(s._sessions, c, SessionCookie)
            ? Results.Json(new { systems = new[] { new { id = s.SystemId, name = s.Name, state = "online" } } })
            : Results.Unauthorized());
        cloud.MapGet("/systems/{id}", (HttpContext c, string id) =>
            !s.Has(s._sessions, c, SessionCookie) ? Results.Redirect("/signin")
            : id != s.SystemId ? Results.NotFound()
            : Page(s.Name, $"<p>{WebUtility.HtmlEncode(s.Name)} is online, through Connect Cloud.</p><p>System {id}</p>"));

        s._apps.AddRange([server, cloud]);
        await server.StartAsync();
        await cloud.StartAsync();
        s.Port = new Uri(server.Urls.First()).Port;
        s.CloudPort = new Uri(cloud.Urls.First()).Port;

        s._udp = new UdpClient(new IPEndPoint(IPAddress.Any, int.Parse(Arg("--discovery-port", "47186"))));
        try { s._udp.JoinMulticastGroup(IPAddress.Parse("239.255.71.86")); } catch (SocketException) { }
        s.DiscoveryPort = ((IPEndPoint)s._udp.Client.LocalEndPoint!).Port;
        _ = s.AnswerProbesAsync(s._udp);

        if (Arg("--note", "") is { Length: > 0 } note)
            await File.WriteAllTextAsync(note, JsonSerializer.Serialize(new
            {
                port = s.Port, scheme = "https", certSha256 = s.Fingerprint, bind = "0.0.0.0",
            }));
        return s;
    }

    private async Task AnswerProbesAsync(UdpClient udp)
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(_stop.Token); }
            catch (SocketException) { continue; }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            var probe = Encoding.ASCII.GetString(r.Buffer);
            if (r.Buffer.Length != 26 || !probe.StartsWith("CVMSDISC1\n", StringComparison.Ordinal) ||
                !Regex.IsMatch(probe[10..], "^[0-9a-f]{16}$")) continue;
            var reply = JsonSerializer.SerializeToUtf8Bytes(new
            {
                proto = 1, nonce = probe[10..], systemId = SystemId, systemName = Name, version = Version,
            });
            try { await udp.SendAsync(reply, r.RemoteEndPoint); } catch (SocketException) { }
        }
    }

    private bool Has(HashSet<string> issued, HttpContext c, string cookie)
    {
        lock (issued) return c.Request.Cookies[cookie] is { } v && issued.Contains(v);
    }

    private string NewSecret(HashSet<string> issued)
    {
        var v = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        lock (issued) issued.Add(v);
        return v;
    }

    private static IResult Page(string title, string body) => Results.Content(
        $"<!doctype html><meta charset=utf-8><title>{WebUtility.HtmlEncode(title)}</title>" +
        $"<h1>{WebUtility.HtmlEncode(title)}</h1>{body}", "text/html; charset=utf-8");

    private static WebApplication App(Action<KestrelServerOptions> listen)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(listen);
        return b.Build();
    }

    private static X509Certificate2 Certificate(string path)
    {
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            req.CertificateExtensions.Add(names.Build());
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp?.Dispose();
        foreach (var app in _apps) await app.DisposeAsync();
    }
}
