namespace JalveLor.Client.Core;

/// <summary>Links the host may hand to the shell: plain https on the product's own hosts only.</summary>
public static class ExternalLinks
{
    private static readonly string[] Hosts = ["vendor-site.example", "www.vendor-site.example"];

    public static bool TryParse(string? input, out Uri? url)
    {
        url = null;
        if (string.IsNullOrEmpty(input) || input.Length > 300) return false;
        if (input.Any(char.IsWhiteSpace) || input.Any(char.IsControl)) return false;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var u)) return false;
        // Embedded credentials or an explicit non-443 port are refused even when the host is
        // listed.
        if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0 || !u.IsDefaultPort) return false;
        // IdnHost gives the punycode form, so a Unicode host that merely looks like a listed one
        // never matches.
        if (!Hosts.Contains(u.IdnHost, StringComparer.OrdinalIgnoreCase)) return false;
        url = u;
        return true;
    }
}
