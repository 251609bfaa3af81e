/*
 * Asks Connect Cloud for the systems the signed-in person can see, and turns every outcome into a
 * CloudSystems value. SystemsAsync builds a fresh handler and client for each call and sends the
 * given cookie string as it is. It expects a JSON object with a systems array, and it keeps only
 * the entries whose id, name and state are all strings. Names pass through ClientStore.Clean
 * before they reach the picker.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace JalveLor.Client.Core;

public sealed record CloudSystem(string Id, string Name, string State);

/// <summary>What Connect Cloud lists for the signed-in person. Error is a sentence for the picker.</summary>
public sealed record CloudSystems(bool SignedIn, IReadOnlyList<CloudSystem> Systems, string? Error = null);

public static class CloudClient
{
    private const string Unreadable = "Connect Cloud sent a list that JalveLor could not read.";

    /// <summary>GET {cloud}/api/systems with the web view's cookies for the cloud ("a=1; b=2"). Never throws
    /// for a failed call: 401/403 is "not signed in", anything else not signed in with an Error.</summary>
    public static async Task<CloudSystems> SystemsAsync(Uri cloud, string cookies, TimeSpan timeout)
    {
        // Cookies come only from the caller's string, and redirects are not followed, so a 3xx
        // such as a bounce to a sign-in page ends up as the HTTP error result.
        using var handler = new SocketsHttpHandler { UseProxy = false, UseCookies = false, AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = timeout };
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, "/api/systems"));
        req.Headers.Accept.ParseAdd("application/json");
        // An empty string sends no Cookie header at all.
        if (cookies.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", cookies);
        try
        {
            using var res = await http.SendAsync(req).ConfigureAwait(false);
            // Not signed in is reported with no Error message, unlike the other failures.
            if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new(false, []);
            if (res.StatusCode != HttpStatusCode.OK)
                return new(false, [], $"Connect Cloud answered with an error (HTTP {(int)res.StatusCode}). Try again later.");

            // The whole body is read into memory first; invalid JSON lands in the JsonException
            // handler.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("systems", out var list) || list.ValueKind != JsonValueKind.Array)
                return new(false, [], Unreadable);
            var systems = new List<CloudSystem>();
            foreach (var s in list.EnumerateArray())
            {
                // Entries that are not objects, or that lack any of the three string fields, are
                // skipped rather than failing the whole list.
                if (Text(s, "id") is { } id && Text(s, "name") is { } name && Text(s, "state") is { } state)
                    systems.Add(new CloudSystem(id, ClientStore.Clean(name), state));
            }
            // An empty array still counts as signed in, with no systems.
            return new(true, systems);
        }
        catch (JsonException)
        {
            return new(false, [], Unreadable);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new(false, [], "Could not reach Connect Cloud. Check the address and the internet connection.");
        }
    }

    /// <summary>
    /// Null for a non-object element, a missing key, or a non-string value such as a numeric id.
    /// </summary>
    private static string? Text(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
