/*
 * Serves as the HTTP client behind the web view for one server origin, returning each response as
 * a ForwardedResponse with a fully buffered body and raw header lines. When the TLS callback
 * rejects a certificate, the handler wraps its PinMismatchException, and SendAsync unwraps it for
 * the caller. All requests share one cookie container, and KeepChanged fires whenever a response
 * sets the keep cookie so the caller can store it. Dispose cancels any request still running.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;

namespace JalveLor.Client.Core;

/// <summary>
/// Fetches the connected server's pages for the web view. With a pin, a connection whose
/// certificate does not match it fails with PinMismatchException before any request is sent;
/// without one, the certificate has to pass the normal validation. The server's cookies live
/// here for the transport's life, seeded with the kept sign-in.
/// </summary>
public sealed class PinnedTransport : IDisposable
{
    /// <summary>
    /// Matched case-sensitively against each Set-Cookie header.
    /// </summary>
    public const string KeepCookie = "jalvelor_keep";

    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    /// <summary>
    /// Every SendAsync links its deadline to this source, so cancelling it aborts requests in
    /// flight.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public Uri Origin { get; }

    /// <summary>The server set (a new KeptCookie) or deleted (null) its kept sign-in.</summary>
    public event Action<KeptCookie?>? KeepChanged;

    public PinnedTransport(Uri origin, string? pin, KeptCookie? keep)
    {
        Origin = origin;
        if (keep is not null)
            _cookies.Add(origin, new Cookie(KeepCookie, keep.Value) { Expires = keep.Expires.UtcDateTime });
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false, // the web view gets the 3xx
            CookieContainer = _cookies,
        };
        if (pin is not null)
        {
            // A callback replaces the default chain check entirely, so with a pin a certificate
            // that would otherwise fail validation is accepted as long as its fingerprint matches.
            handler.SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    var presented = cert is null ? "" : Fingerprint.Of(cert.GetRawCertData());
                    // Throwing rather than returning false carries the presented fingerprint out
                    // to the caller.
                    return Fingerprint.Equal(presented, pin) ? true : throw new PinMismatchException(presented);
                },
            };
        }
        // The client has no timeout of its own; each call's deadline token bounds it instead.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public bool Handles(Uri url) => Addresses.SameOrigin(url, Origin);

    public async Task<ForwardedResponse> SendAsync(string method, Uri url,
        IEnumerable<KeyValuePair<string, string>> headers, Stream? body, TimeSpan timeout)
    {
        // Either the per-call timeout or Dispose cancels the request, and that includes the body
        // copy below.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        deadline.CancelAfter(timeout);
        using var req = new HttpRequestMessage(new HttpMethod(method), url);
        if (body is not null) req.Content = new StreamContent(body);
        // Headers the request refuses, such as Content-Type, go on the content instead; with no
        // body they are dropped.
        foreach (var (name, value) in headers)
            if (!req.Headers.TryAddWithoutValidation(name, value))
                req.Content?.Headers.TryAddWithoutValidation(name, value);

        HttpResponseMessage res;
        try { res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false); }
        catch (HttpRequestException ex) when (Mismatch(ex) is { } pm) { throw pm; }
        using (res)
        {
            // Buffering the whole body lets res be disposed before returning; the copy is rewound
            // and handed to the caller.
            var copy = new MemoryStream();
            await res.Content.CopyToAsync(copy, deadline.Token).ConfigureAwait(false);
            copy.Position = 0;
            // The header only decides whether to raise the event. The value is read from the
            // container, which has already applied the Set-Cookie, and a deleted cookie is absent
            // there, so the event gets null.
            if (res.Headers.TryGetValues("Set-Cookie", out var set) &&
                set.Any(c => c.TrimStart().StartsWith(KeepCookie + "=", StringComparison.Ordinal)))
            {
                var kept = _cookies.GetCookies(Origin)[KeepCookie];
                KeepChanged?.Invoke(kept is null ? null : new KeptCookie(kept.Value, new DateTimeOffset(kept.Expires.ToUniversalTime())));
            }
            // One "Name: value" line per value, joined with CRLF, so several Set-Cookie headers
            // stay as separate lines.
            var lines = res.Headers.Concat(res.Content.Headers)
                .SelectMany(h => h.Value.Select(v => h.Key + ": " + v));
            return new ForwardedResponse((int)res.StatusCode, res.ReasonPhrase ?? "", string.Join("\r\n", lines), copy);
        }
    }

    private static PinMismatchException? Mismatch(Exception? e)
    {
        // Walks the whole InnerException chain, so a mismatch wrapped at any depth is found.
        for (; e is not null; e = e.InnerException)
            if (e is PinMismatchException pm) return pm;
        return null;
    }

    public void Dispose()
    {
        // Cancelling first ends requests in flight before the client is disposed.
        _life.Cancel();
        _http.Dispose();
    }
}
