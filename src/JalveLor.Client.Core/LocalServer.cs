/*
 * Finds the host's loopback note under the common application-data folder, refuses it unless its
 * owner and every allow rule that grants write access belong to a trusted account, then parses the
 * JSON and checks port, scheme and fingerprint. The public Read always checks the ACL, while the
 * internal overload can skip it. IsProtected can take an explicit trusted set, and TrustedSids
 * rebuilds that set on every call.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalveLor.Client.Core;

/// <summary>local-server.json — the Windows host's own loopback note (spec §11.9). The CertSha256 still goes
/// through the pin dialog and pin store; this file only says which origin to offer.</summary>
public sealed record LocalServerNote(int Port, string Scheme, string CertSha256, string Bind)
{
    public Uri Origin => new($"{Scheme}://localhost:{Port}/");
}

public static class LocalServer
{
    public const string ServiceName = "JalveLor";

    /// <summary>Writable by a non-admin means someone other than the service can forge the offer.</summary>
    private const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public static string DefaultNotePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JalveLor Public", "local-server.json");

    public static LocalServerNote? Read(string path, out string reason) => Read(path, out reason, true);

    /// <summary>The note as the service wrote it (camelCase JSON), or null with the reason.</summary>
    internal static LocalServerNote? Read(string path, out string reason, bool checkAcl)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            reason = "no local-server note";
            return null;
        }
        // The ACL is checked before any bytes are read, so a note with an untrusted ACL is never
        // parsed.
        if (checkAcl && !IsProtected(file.GetAccessControl(), out reason)) return null;
        LocalServerNote? note;
        // Web options match camelCase property names case-insensitively; read or parse failures
        // fall through as a null note.
        try { note = JsonSerializer.Deserialize<LocalServerNote>(File.ReadAllBytes(path), JsonSerializerOptions.Web); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { note = null; }
        // The first failing case wins, and an empty reason means valid; an http note needs no
        // fingerprint, while an https one needs exactly 64 hex digits.
        reason = note switch
        {
            null => "the note is not readable JSON",
            { Port: < 1 or > 65535 } => "the note's port is out of range",
            { Scheme: not ("https" or "http") } => "the note's scheme is not https or http",
            { Scheme: "https", CertSha256: var sha } when sha is null || !Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$") =>
                "the note has no certificate fingerprint",
            _ => "",
        };
        return reason.Length == 0 ? note : null;
    }

    // SYSTEM, Administrators, the service SIDs — nothing else may write the note.
    public static HashSet<SecurityIdentifier> TrustedSids()
    {
        var trusted = new HashSet<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
            new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
        };
        // If the service account cannot be mapped, the set keeps only the three fixed SIDs.
        try
        {
            trusted.Add((SecurityIdentifier)new NTAccount("NT SERVICE", ServiceName)
                .Translate(typeof(SecurityIdentifier)));
        }
        catch (Exception e) when (e is IdentityNotMappedException or System.SystemException) { }
        return trusted;
    }

    internal static bool IsProtected(FileSystemSecurity sec, out string reason) =>
        IsProtected(sec, TrustedSids(), out reason);

    internal static bool IsProtected(FileSystemSecurity sec, ISet<SecurityIdentifier> trusted, out string reason)
    {
        // An owner that is missing or not trusted fails at once, before any rule is looked at.
        if (sec.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !trusted.Contains(owner))
        {
            reason = "owned by an untrusted account";
            return false;
        }
        // Both explicit and inherited rules count; Deny rules and rules granting only non-write
        // rights are skipped, and CREATOR OWNER entries pass.
        foreach (FileSystemAccessRule a in sec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (a.AccessControlType != AccessControlType.Allow || (a.FileSystemRights & WriteRights) == 0) continue;
            if (a.IdentityReference is not SecurityIdentifier sid ||
                (!trusted.Contains(sid) && !sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid)))
            {
                // Only the first offending identity is reported.
                reason = "writable by " + a.IdentityReference.Value;
                return false;
            }
        }
        reason = "";
        return true;
    }
}
