using Microsoft.Win32;

namespace Miravex.PcCare.Browsers;

/// <summary>
/// Locates installed browsers. Candidates come from App Paths, the
/// Start Menu\Internet client registrations, and well-known per-user install
/// roots. A candidate is accepted only when its file name and path carry the
/// browser's identity markers.
/// </summary>
public static class BrowserLocator
{
    private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    private const string StartMenuInternet = @"Software\Clients\StartMenuInternet";

    /// <summary>
    /// The first candidate that looks like this browser and exists.  Null means
    /// not installed or not verifiable.
    /// </summary>
    public static string? FindExecutable(BrowserDefinition browser)
    {
        foreach (var candidate in Candidates(browser))
        {
            // The string check runs first, so candidates belonging to other browsers are dropped
            // without touching the disk.
            if (Matches(browser, candidate) && File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// The browser's settings, downloads and privacy pages. Chromium browsers
    /// use their own scheme; Firefox uses about: pages.
    /// </summary>
    public static BrowserPages PagesFor(BrowserDefinition browser) => browser.Id switch
    {
        "edge" => new BrowserPages("edge://settings", "edge://downloads", "edge://settings/privacy"),
        "brave" => new BrowserPages("brave://settings", "brave://downloads", "brave://settings/privacy"),
        "opera" or "operagx" => new BrowserPages("opera://settings", "opera://downloads", "opera://settings/privacy"),
        "firefox" => new BrowserPages("about:preferences", "about:downloads", "about:preferences#privacy"),
        _ => new BrowserPages("chrome://settings", "chrome://downloads", "chrome://settings/privacy"),
    };

    /// <summary>
    /// The Windows default browser, as our id, taken from the https handler's
    /// ProgID (e.g. MSEdgeHTM, ChromeHTML).  Null when the choice can't be read
    /// or the handler is one we don't recognise.
    /// </summary>
    public static string? DefaultBrowserId()
    {
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice", false);
            // A missing UserChoice key gives a null ProgID, which maps to null.
            return DefaultFromProgId(choice?.GetValue("ProgId") as string);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a default-handler ProgID into our browser id.  Pure so it can be
    /// tested - the registry read stays in the method above.  Null for one we
    /// don't recognise rather than a guess.
    /// </summary>
    public static string? DefaultFromProgId(string? progId)
    {
        if (string.IsNullOrWhiteSpace(progId))
            return null;
        // Uppercasing lets the ordinal prefix checks below ignore case. Prefix matching also
        // accepts ProgIDs that carry a suffix after the browser name.
        var p = progId.ToUpperInvariant();
        if (p.StartsWith("MSEDGEHTM", StringComparison.Ordinal)) return "edge";
        if (p.StartsWith("CHROMEHTML", StringComparison.Ordinal)) return "chrome";
        if (p.StartsWith("BRAVEHTML", StringComparison.Ordinal)) return "brave";
        if (p.StartsWith("VIVALDIHTM", StringComparison.Ordinal)) return "vivaldi";
        if (p.StartsWith("CHROMIUMHTM", StringComparison.Ordinal)) return "chromium";
        if (p.StartsWith("OPERAGXSTABLE", StringComparison.Ordinal)) return "operagx";
        if (p.StartsWith("OPERASTABLE", StringComparison.Ordinal)) return "opera";
        if (p.StartsWith("FIREFOXURL", StringComparison.Ordinal)) return "firefox";
        return null;
    }

    /// <summary>True when the path names this browser's process and its install markers.</summary>
    public static bool Matches(BrowserDefinition browser, string path)
    {
        // Only the file name is compared here; the directory is left to the markers below.
        if (!Path.GetFileName(path).Equals(browser.ProcessName, StringComparison.OrdinalIgnoreCase))
            return false;
        // Forward slashes become backslashes, so markers written with backslashes still match
        // paths that use '/'.
        var normalized = path.Replace('/', '\\');
        // With no markers, any path with the right file name passes. Exclusions still apply.
        if (browser.PathMarkers.Count > 0 &&
            !browser.PathMarkers.Any(m => normalized.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return false;
        return !browser.PathExclusions.Any(m => normalized.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Candidates are yielded lazily, in priority order: HKCU before HKLM, and registry before
    /// fixed roots. The first match wins, so duplicates are harmless.
    /// </summary>
    private static IEnumerable<string> Candidates(BrowserDefinition browser)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            // App Paths - the registrations installers make.
            foreach (var candidate in Read(hive, $@"{AppPaths}\{browser.ProcessName}", null))
                yield return candidate;

            // Start Menu\Internet - the client registration, whose command
            // line names the launcher.
            foreach (var candidate in StartMenuCommands(hive))
                yield return candidate;
        }

        // Well-known install roots for the builds registry walks can miss.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Opera and Opera GX share opera.exe, and Chromium shares chrome.exe with Chrome. Only
        // path markers and exclusions tell these browsers apart.
        yield return Path.Combine(local, "Programs", "Opera", "opera.exe");
        yield return Path.Combine(local, "Programs", "Opera GX", "opera.exe");
        yield return Path.Combine(local, "Vivaldi", "Application", "vivaldi.exe");
        yield return Path.Combine(local, "BraveSoftware", "Brave-Browser", "Application", "brave.exe");
        yield return Path.Combine(local, "Chromium", "Application", "chrome.exe");
    }

    private static IEnumerable<string> StartMenuCommands(RegistryKey hive)
    {
        // Each client registered under the root carries a shell\open\command
        // naming its exe.
        var names = new List<string>();
        try
        {
            using var clients = hive.OpenSubKey(StartMenuInternet, false);
            if (clients is not null)
                names.AddRange(clients.GetSubKeyNames());
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        foreach (var name in names)
        {
            foreach (var candidate in Read(hive, $@"{StartMenuInternet}\{name}\shell\open\command", null))
                yield return candidate;
        }
    }

    private static IEnumerable<string> Read(RegistryKey hive, string subKey, string? valueName)
    {
        string? value = null;
        try
        {
            using var key = hive.OpenSubKey(subKey, false);
            // A null value name reads the key's default value.
            value = key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        if (string.IsNullOrWhiteSpace(value))
            yield break;
        var expanded = Environment.ExpandEnvironmentVariables(value.Trim());
        // App Paths values may carry a whole command line, not just a path.
        var exeEnd = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        var exe = expanded.StartsWith('"') ? expanded[1..Math.Max(1, expanded.IndexOf('"', 1))]
            : exeEnd >= 0 ? expanded[..(exeEnd + 4)] : expanded.Split(' ', 2)[0];
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            yield return exe;
    }
}
