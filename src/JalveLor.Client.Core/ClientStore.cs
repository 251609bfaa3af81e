/*
 * Keeps the remembered servers, the cloud address and the last-used origin as one ClientState,
 * read from and written to a JSON file in the given folder. Load has to run before State reflects
 * the file. Remember, SetKeep and Forget change only the in-memory state, so Save has to follow
 * for a change to persist. Servers are matched on the string Addresses.Key gives for an origin.
 */
using System.Globalization;
using System.Text.Json;

namespace JalveLor.Client.Core;

/// <summary>A server this PC has connected to: its origin (Addresses.Key), the pin it was trusted with.</summary>
public sealed class SavedServer
{
    public string Origin { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Pin { get; set; }
    public string? SystemId { get; set; }
    public DateTimeOffset? LastUsed { get; set; }
    public KeptCookie? KeptCookie { get; set; }

    /// <summary>The kept sign-in while it has not expired.</summary>
    public KeptCookie? Keep(DateTimeOffset now) => KeptCookie is { } k && k.Expires > now ? k : null;
}

public sealed class ClientState
{
    public List<SavedServer> Servers { get; set; } = [];
    public string? CloudUrl { get; set; }
    public string? LastOrigin { get; set; }
}

/// <summary>The saved-server list, folder/servers.json. Save replaces the file whole.</summary>
public sealed class ClientStore(string folder)
{
    /// <summary>
    /// Web defaults give camelCase names in the file and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private string FilePath => Path.Combine(folder, "servers.json");

    public ClientState State { get; private set; } = new();

    public ClientStore Load()
    {
        // A missing file, or one holding the JSON literal null, yields an empty state; malformed
        // JSON throws out of Load.
        State = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<ClientState>(File.ReadAllBytes(FilePath), Json) ?? new()
            : new();
        return this;
    }

    public void Save()
    {
        Directory.CreateDirectory(folder);
        // Writing a side file and then moving it over the real one means a failed write leaves the
        // previous servers.json in place rather than a truncated one.
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(State, Json));
        File.Move(temp, FilePath, overwrite: true);
    }

    public SavedServer? Find(Uri origin)
    {
        var key = Addresses.Key(origin);
        return State.Servers.FirstOrDefault(s => s.Origin == key);
    }

    public SavedServer Remember(Uri origin, string? name, string? pin, string? systemId, DateTimeOffset now)
    {
        var key = Addresses.Key(origin);
        var s = Find(origin);
        // A known origin is updated in place, so Remember never adds a second entry for a key.
        if (s is null) State.Servers.Add(s = new SavedServer { Origin = key });
        s.Name = Clean(name);
        // A null pin is stored and clears the old pin, whereas a null systemId keeps the one
        // already saved.
        s.Pin = pin;
        s.SystemId = systemId ?? s.SystemId;
        s.LastUsed = now;
        State.LastOrigin = key;
        return s;
    }

    public bool SetKeep(Uri origin, KeptCookie? cookie)
    {
        // An origin that was never remembered gets nothing stored, and the call returns false.
        if (Find(origin) is not { } s) return false;
        s.KeptCookie = cookie;
        return true;
    }

    /// <summary>
    /// Takes the stored key rather than a Uri, and removes every entry with that key.
    /// </summary>
    public bool Forget(string key) => State.Servers.RemoveAll(s => s.Origin == key) > 0;

    /// <summary>A name fit to show: no control or format (bidi) characters, trimmed, at most 64 characters.</summary>
    public static string Clean(string? s)
    {
        var kept = new string((s ?? "").Where(c => !char.IsControl(c) &&
            char.GetUnicodeCategory(c) != UnicodeCategory.Format).ToArray()).Trim();
        // A cut at 64 would split a surrogate pair when index 63 holds a high surrogate, so the
        // cut moves to 63; for example, 70 characters with an emoji starting at index 63 keep 63.
        // A space left at the cut is trimmed.
        return kept.Length <= 64 ? kept : kept[..(char.IsHighSurrogate(kept[63]) ? 63 : 64)].TrimEnd();
    }
}
