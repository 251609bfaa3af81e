using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JalveLor.Client.Core;

/// <summary>
/// Carried on HttpRequestException.InnerException when a connection fails
/// because the peer's certificate did not match the pin
/// (spec_jalvelor.md §5.4). Presented is the lowercase-hex SHA-256 of the
/// certificate the server presented, for the pin-change dialog.
/// </summary>
public sealed class PinMismatchException(string presented) : Exception("The server presented a different certificate.")
{
    public string Presented { get; } = presented;
}

/// <summary>The lowercase-hex SHA-256 of a DER certificate, and the one way two are compared.</summary>
public static class Fingerprint
{
    public static string Of(byte[] der) => Convert.ToHexStringLower(SHA256.HashData(der));

    public static string Of(X509Certificate2 cert) => Of(cert.RawData);

    /// <summary>Case and ':' separators don't count; compared in fixed time. Nothing matches an empty pin.</summary>
    public static bool Equal(string? a, string? b)
    {
        // An unset pin never matches, not even another empty one.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        // "AB:CD" and "abcd" both become "abcd".
        static byte[] Bytes(string s) => System.Text.Encoding.UTF8.GetBytes(s.Replace(":", "").ToLowerInvariant());
        // Unequal lengths return false at once, so the time is fixed only for inputs of equal
        // length.
        return CryptographicOperations.FixedTimeEquals(Bytes(a), Bytes(b));
    }
}
