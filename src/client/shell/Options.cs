using JalveLor.Client.Core;

namespace JalveLor.Client;

/// <summary>What the window starts with: where its files live and what the command line asked for.</summary>
internal sealed record Options(string StoreFolder, string? RuntimeFolder, string? Server, bool UseLocalServer,
                               string LocalNotePath)
{
    /// <summary>[--server ADDRESS] [--no-local]</summary>
    public static Options FromArgs(string[] args)
    {
        var server = Array.IndexOf(args, "--server") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        return new Options(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveLor"),
            WebViewRuntime.Folder(),
            server,
            !args.Contains("--no-local"),
            LocalServer.DefaultNotePath());
    }
}
