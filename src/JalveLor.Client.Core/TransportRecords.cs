namespace JalveLor.Client.Core;

/// <summary>A response forwarded from the server: status, reason, raw headers and body.</summary>
public sealed record ForwardedResponse(int Status, string Reason, string Headers, Stream Body);

/// <summary>A named cookie kept for the server origin, with its expiry.</summary>
public sealed record KeptCookie(string Value, DateTimeOffset Expires);
