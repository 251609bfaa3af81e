using System.Net;

namespace JalveLor.Client.Core.Tests;

/// <summary>The rules and refusals the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ServerAddressesAreReadInEveryFormAPersonTypes()
    {
        string Parsed(string input) => Addresses.TryParseServer(input, out var o, out _) ? Addresses.Key(o) : "refused";
        Assert.Equal("https://server.lan:4186", Parsed("server.lan"));
        Assert.Equal("https://server.lan:8443", Parsed(" Server.LAN:8443/ "));
        Assert.Equal("https://192.168.1.20:443", Parsed("https://192.168.1.20:443"));
        Assert.Equal("https://[fe80::1]:4186", Parsed("[fe80::1]"));
        Assert.Equal("http://127.0.0.2:80", Parsed("http://127.0.0.2:80"));
        Assert.Equal("http://[::1]:4186", Parsed(Addresses.Key(new Uri("http://[::1]:4186/"))));

        foreach (var bad in new[] { "", "  ", "user@server.lan", "server.lan/admin", "server.lan?x", "server.lan#x",
                                    "ftp://server.lan", "http://server.lan", "server.lan:0", "server.lan:70000", "server.lan:" })
        {
            Assert.False(Addresses.TryParseServer(bad, out _, out var error), bad);
            Assert.Contains("server", error);
        }
    }

    [Fact]
    public void ConnectCloudDefaultsToHttpsOn443AndHttpOnlyOnThisPc()
    {
        Assert.True(Addresses.TryParseCloud("Cloud.Example", out var cloud, out var none));
        Assert.Null(none);
        Assert.Equal("https://cloud.example:443", Addresses.Key(cloud));
        Assert.False(Addresses.TryParseCloud("http://cloud.example", out _, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void OnlyPrivateIPv4SourcesCount()
    {
        foreach (var yes in new[] { "10.0.0.0", "10.255.255.255", "172.16.0.0", "172.31.255.255", "192.168.0.0", "192.168.255.255" })
            Assert.True(Addresses.IsPrivateIPv4(IPAddress.Parse(yes)), yes);
        foreach (var no in new[] { "9.255.255.255", "11.0.0.0", "172.15.255.255", "172.32.0.0", "192.167.255.255",
                                   "192.169.0.0", "127.0.0.1", "::ffff:10.0.0.1", "fd00::1" })
            Assert.False(Addresses.IsPrivateIPv4(IPAddress.Parse(no)), no);
    }

    [Fact]
    public void FingerprintsCompareWithoutCaseOrSeparatorsAndNeverWhenEmpty()
    {
        Assert.True(Fingerprint.Equal("AB:CD:01", "abcd01"));
        Assert.False(Fingerprint.Equal("abcd01", "abcd02"));
        Assert.False(Fingerprint.Equal("abcd01", "abcd0"));
        Assert.False(Fingerprint.Equal(null, "abcd01"));
        Assert.False(Fingerprint.Equal("", ""));
    }

    [Fact]
    public void TheStoreKeepsOneEntryAServerAndForgetsIt()
    {
        var store = new ClientStore(Path.Combine(Path.GetTempPath(), "unused"));
        var origin = new Uri("https://server.lan:4186/");
        store.Remember(origin, "First", "aa", "sys_0000000000000001", DateTimeOffset.Now);
        var s = store.Remember(new Uri("https://SERVER.lan:4186"), "Second", "bb", null, DateTimeOffset.Now);
        Assert.Single(store.State.Servers);
        Assert.Equal(("Second", "bb", "sys_0000000000000001"), (s.Name, s.Pin, s.SystemId));
        Assert.Equal("https://server.lan:4186", store.State.LastOrigin);
        Assert.True(store.Forget("https://server.lan:4186"));
        Assert.False(store.Forget("https://server.lan:4186"));
        Assert.False(store.SetKeep(origin, null));
    }

    [Fact]
    public void NamesAreCleanedBeforeTheyAreShown()
    {
        Assert.Equal("", ClientStore.Clean(null));
        Assert.Equal("Office server", ClientStore.Clean("  Office\u202E \u0007server\r\n"));
        Assert.Equal(new string('x', 64), ClientStore.Clean(new string('x', 70)));
    }

    [Fact]
    public void LocalNotesThatAreMissingOrMalformedAreNotOffered()
    {
        var path = Path.Combine(Path.GetTempPath(), $"jalvelor-bad-note-{Guid.NewGuid():N}.json");
        Assert.Null(LocalServer.Read(path, out var missing, checkAcl: false));
        Assert.NotEmpty(missing);
        var sha = new string('0', 64);
        try
        {
            foreach (var bad in new[] { "{not json", "null",
                         $$"""{"port":0,"scheme":"https","certSha256":"{{sha}}","bind":"127.0.0.1"}""",
                         $$"""{"port":4186,"scheme":"ftp","certSha256":"{{sha}}","bind":"127.0.0.1"}""",
                         """{"port":4186,"scheme":"https","certSha256":"abc","bind":"127.0.0.1"}""" })
            {
                File.WriteAllText(path, bad);
                Assert.Null(LocalServer.Read(path, out var reason, checkAcl: false));
                Assert.NotEmpty(reason);
            }
            File.WriteAllText(path, """{"port":8080,"scheme":"http","bind":"127.0.0.1"}""");
            Assert.Equal("http://localhost:8080/", LocalServer.Read(path, out _, checkAcl: false)?.Origin.ToString());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DiscoveryRepliesAreReadStrictly()
    {
        const string nonce = "0123456789abcdef";
        string Reply(string proto = "1", string n = nonce, string id = "null", string version = "\"1.2.3\"", string extra = "") =>
            $$"""{"proto":{{proto}},"nonce":"{{n}}","systemId":{{id}},"systemName":"Lab","version":{{version}}{{extra}}}""";
        bool Kept(string json) => Discovery.ParseReply(System.Text.Encoding.UTF8.GetBytes(json), nonce) is not null;

        Assert.Equal((null, "Lab", "1.2.3"), Discovery.ParseReply(System.Text.Encoding.UTF8.GetBytes(Reply()), nonce));
        Assert.False(Kept(Reply(extra: ",\"port\":1")));
        Assert.False(Kept(Reply(n: "fedcba9876543210")));
        Assert.False(Kept(Reply(id: "\"sys_XYZ\"")));
        Assert.False(Kept(Reply(version: "\"latest\"")));
        Assert.False(Kept(Reply(proto: "2")));
        Assert.False(Kept(Reply(version: $"\"1.2.3-{new string('a', 32)}\"", extra: new string(' ', 500))));
        Assert.Throws<ArgumentException>(() => Discovery.EncodeProbe("0123456789ABCDEF"));
    }

    [Fact]
    public void TrustHasNothingToAskOverHttpOrAPublicCaAndRefusesWhatItNeverSaw()
    {
        var https = new Uri("https://server.lan:4186/");
        var unreachable = new ProbeResult(false, false, null, false, null, "gone");
        var publicCa = new ProbeResult(true, true, "ab", true, "1.0.0", null);
        Assert.Equal(TrustDecision.LoopbackHttp, Trust.Decide(new Uri("http://localhost:4186/"), null, unreachable));
        Assert.Equal(TrustDecision.Changed, Trust.Decide(https, null, unreachable));
        Assert.Equal(TrustDecision.PublicCa, Trust.Decide(https, null, publicCa));
    }

    [Fact]
    public void TheWindowNavigatesOnlyWhereItWasSent()
    {
        var policy = new NavigationPolicy { Server = new Uri("https://server.lan:4186/"), Cloud = new Uri("https://cloud.example/") };
        Assert.True(policy.Allows(new Uri("https://picker.jalvelor.invalid/index.html"), hostInitiated: true));
        Assert.False(policy.Allows(new Uri("https://picker.jalvelor.invalid/")));
        Assert.True(policy.Allows(new Uri("https://SERVER.lan:4186/app?x=1")));
        Assert.True(policy.Allows(new Uri("https://cloud.example/systems/1")));
        Assert.True(policy.Allows(new Uri("about:blank")));
        foreach (var no in new[] { "https://server.lan:4187/", "http://server.lan:4186/", "https://evil.example/", "file:///etc/passwd" })
            Assert.False(policy.Allows(new Uri(no), hostInitiated: true), no);
    }

    [Fact]
    public void ExternalLinksGoOnlyToTheVendorOverHttps()
    {
        Assert.True(ExternalLinks.TryParse("https://www.vendor-site.example/help", out var url));
        Assert.Equal("www.vendor-site.example", url!.Host);
        foreach (var no in new[] { null, "http://vendor-site.example/", "https://other.example/", "https://me@vendor-site.example/",
                                   "https://vendor-site.example:8443/", "https://vendor-site.example/a b",
                                   "https://vendor-site.example/" + new string('a', 300) })
            Assert.False(ExternalLinks.TryParse(no, out _), no);
    }

    [Fact]
    public void TheRuntimeFolderMustBeFullyQualifiedAndHoldTheRuntime()
    {
        var folder = Path.Combine(Path.GetTempPath(), "wv2");
        string? At(string? value, bool exists = true) =>
            WebViewRuntime.Folder(_ => value, p => exists && p == Path.Combine(folder, WebViewRuntime.RuntimeExe));
        Assert.Equal(folder, At(" " + folder + " "));
        Assert.Null(At(folder, exists: false));
        Assert.Null(At("wv2"));
        Assert.Null(At(null));
        Assert.Null(At(folder + new string('x', 260)));
    }
}
