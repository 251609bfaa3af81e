namespace JalveLor.Client.Core;

public enum TrustDecision
{
    Pinned, // live cert matches the stored pin
    AskFirstUse, // unpinned and NOT publicly trusted: the host must ask, once
    Changed, // pin present and the live cert differs: refuse unconditionally, no dialog
    LoopbackHttp, // http origin: no TLS, nothing to trust
    PublicCa, // unpinned but the public CA chain verified: no pin involved
}

public static class Trust
{
    /// <summary>
    /// Order matters: http has no fingerprint, so it must be handled before the null-fingerprint
    /// check. Otherwise every http origin would read as Changed.
    /// </summary>
    public static TrustDecision Decide(Uri origin, string? expected, ProbeResult probe)
    {
        // No certificate to pin.
        if (origin.Scheme == Uri.UriSchemeHttp) return TrustDecision.LoopbackHttp;

        // Unreachable: nothing was asked, there is no basis for either answer.
        if (probe.Fingerprint is null) return TrustDecision.Changed;

        // A publicly trusted cert is never pinned here, so it never triggers the first-use prompt.
        if (expected is null)
            return probe.PublicTrust ? TrustDecision.PublicCa : TrustDecision.AskFirstUse;

        // Once a pin exists, PublicTrust is ignored. A self-signed cert that matches is Pinned,
        // and a public cert that differs is Changed.
        return Fingerprint.Equal(expected, probe.Fingerprint) ? TrustDecision.Pinned : TrustDecision.Changed;
    }
}
