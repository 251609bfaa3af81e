namespace JalveLor.Client.Core;

/// <summary>
/// Which URLs the WebView may navigate to in place (spec §5.5.3). The sanctioned picker
/// origin is host-initiated only (select-url / switch-server); every other navigation is
/// refused.
/// </summary>
public sealed class NavigationPolicy
{
    public static readonly Uri PickerOrigin = new("https://picker.jalvelor.invalid/");

    public Uri? Server { get; set; }
    public Uri? Cloud { get; set; }

    public static bool IsPicker(Uri u) => Addresses.SameOrigin(u, PickerOrigin);

    public bool Allows(Uri u, bool hostInitiated = false)
    {
        // about:blank is allowed even when page-initiated.
        if (u.Scheme == "about" && u.AbsolutePath == "blank") return true;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
        // Checked before Server and Cloud, so page-initiated navigation to the picker is refused
        // even if either is set to that origin.
        if (IsPicker(u)) return hostInitiated;
        if (Server is not null && Addresses.SameOrigin(u, Server)) return true;
        if (Cloud is not null && Addresses.SameOrigin(u, Cloud)) return true;
        return false;
    }
}
