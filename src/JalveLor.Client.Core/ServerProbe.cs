// "Is this a JalveLor server at all?" Split into a pure part (is the reply ours)
// and a network part, so the classification is testable without sockets.

using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace JalveLor.Client.Core;

// Named parameters on purpose: feeding this the wrong field would mis-gate a server.
public sealed record ProbeResult(
    bool Reachable, // a TCP/TLS answer came back at all
    bool IsJalveLor, // /api/health parsed as ours: 200, JSON, ok == true
    string? Fingerprint, // fingerprint of the leaf cert presented; null only if no cert arrived
    bool PublicTrust, // SslPolicyErrors == None under the normal validator
    string? Version, // health's `version`, for display, or null
    string? Error); // plain English for the wizard, or null

public static class ServerProbe
{
    public static async Task<ProbeResult> ProbeAsync(Uri origin, TimeSpan timeout, CancellationToken ct = default)
    {
        // The TLS callback below fills these during the handshake, before SendAsync returns. For
        // an http origin they stay null and false.
        string? fp = null;
        var publicTrust = false;

        // `timeout` is used both as the connect timeout and as the overall deadline.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false, // a 302 is "that is not a JalveLor server", not a reason to follow it
            ConnectTimeout = timeout,

            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    if (cert is not null)
                        fp = Fingerprint.Of(cert.GetRawCertData());
                    publicTrust = errors == SslPolicyErrors.None;
                    // Connectability is decided later against the pin, not here.
                    return cert is not null; // accept every TLS error, but only with a cert to show
                },
            },
        };

        // With no HttpClient timeout, the linked token below is the only deadline. It covers the
        // connect, the headers and the body read.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, "/api/health"));
            req.Headers.Accept.ParseAdd("application/json");
            // ResponseHeadersRead keeps HttpClient from buffering the body itself, so the 16 KiB
            // cap in ReadCappedAsync is what limits memory.
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead,
                                                 deadline.Token).ConfigureAwait(false);

            if (res.StatusCode != HttpStatusCode.OK)
                return new(true, false, fp, publicTrust, null,
                    $"The server answered, but not like JalveLor (HTTP {(int)res.StatusCode}).");

            // A body that is empty or not JSON makes ParseHealth throw JsonException, which is
            // caught below.
            var (ok, version) = ParseHealth(await ReadCappedAsync(res, 16 * 1024, deadline.Token).ConfigureAwait(false));
            return ok
                ? new(true, true, fp, publicTrust, version, null)
                : new(true, false, fp, publicTrust, null, "The server answered, but not like JalveLor.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or System.IO.IOException or OperationCanceledException)
        {
            if (ct.IsCancellationRequested) throw; // real cancel propagates; our own CancelAfter is a timeout
            // Reached TCP/TLS then failed mid-request: a cert arrived, so the fingerprint is
            // known, and that beats reporting it absent.
            return new(fp is not null, false, fp, publicTrust, null, Plain(ex));
        }
    }

    /// <summary>
    /// The body must be JSON, or JsonDocument.Parse throws. "ok" must be the literal true: "true"
    /// or 1 fail. A non-string "version" is dropped without failing the check.
    /// </summary>
    internal static (bool Ok, string? Version) ParseHealth(byte[] body)
    {
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return (false, null);
        if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return (false, null);
        string? version = doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
        return (true, version);
    }

    // Reads the body under the caller's token, refusing anything larger than `cap` bytes.
    internal static async Task<byte[]> ReadCappedAsync(HttpResponseMessage res, int cap, CancellationToken ct)
    {
        await using var s = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before each write, so at most `cap` bytes are ever held. A body of
            // exactly `cap` bytes is accepted.
            if (ms.Length + n > cap) throw new IOException("reply too large");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Arms match top to bottom. JsonException, the "reply too large" IOException and a bare
    /// OperationCanceledException all get the last, general message.
    /// </summary>
    static string Plain(Exception e) => e switch
    {
        TaskCanceledException => "The server did not answer in time. Check that it is turned on and on this network.",
        HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.ConnectionRefused } } =>
            "Nothing is answering at that address and port. Check the port number, and that the JalveLor service is running.",
        HttpRequestException { InnerException: SocketException { SocketErrorCode: SocketError.HostNotFound } } =>
            "That server name was not found on this network.",
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } =>
            "A secure connection could not be made. The address may not be a JalveLor server.",
        _ => "Could not reach the server. Check the address and that this PC is on the same network.",
    };
}
