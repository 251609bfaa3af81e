// Locates the WebView2 runtime folder named by the loader's environment variable.

namespace JalveLor.Client.Core;

public static class WebViewRuntime
{
    // "Set value for browserExecutableFolder" in the Microsoft.Web.WebView2 loader.
    public const string FolderVariable = "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER";
    public const string RuntimeExe = "msedgewebview2.exe";

    /// <summary>
    /// The overload below takes the lookups as parameters so the checks can run without a real
    /// environment or disk.
    /// </summary>
    public static string? Folder() => Folder(Environment.GetEnvironmentVariable, File.Exists);

    // Accepts only a fully qualified path, at most MAX_PATH long, that holds the runtime executable.
    public static string? Folder(Func<string, string?> env, Func<string, bool> fileExists)
    {
        var p = env(FolderVariable)?.Trim();

        // Trim runs first, so padded values pass. IsPathFullyQualified rejects both relative and
        // drive-relative forms, such as "C:x".
        if (string.IsNullOrEmpty(p) || p.Length > 260 || !Path.IsPathFullyQualified(p)) return null;

        string full;
        try
        {
            full = Path.GetFullPath(p);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // The normalised path is returned, not the raw variable, so ".." segments are already
        // resolved.
        return fileExists(Path.Combine(full, RuntimeExe)) ? full : null;
    }
}
