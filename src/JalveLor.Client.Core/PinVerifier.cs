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
