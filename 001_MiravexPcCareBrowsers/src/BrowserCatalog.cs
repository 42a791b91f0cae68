/*
 * Builds a fixed catalogue of browser definitions from the machine's local and roaming app-data
 * folders, then detects each browser's profiles by reading files on disk. Detect walks the
 * catalogue and sends Firefox to the profiles.ini reader and every other engine to the Chromium
 * reader. The Chromium reader either treats the data folder as one profile or scans its
 * subfolders, using the names it finds in the Local State JSON file. Each reader returns null when
 * the browser's data is absent. Otherwise it returns a DetectedBrowser with its profiles, plus a
 * note explaining why the list may be empty or incomplete.
 */
using System.Text.Json;

namespace Miravex.PcCare.Browsers;

/// <summary>
/// Where each supported browser keeps its profiles and how to recognise its processes.
/// </summary>
public static class BrowserCatalog
{
    /// <summary>
    /// Shared sentence placed after a browser's name for the tray-resident Chromium browsers;
    /// Chrome follows it with extra settings advice, while Edge and Firefox have their own text.
    /// </summary>
    private const string TrayHelp = "It may be running in the background from the notification area " +
        "(near the clock). Right-click its icon there and choose Exit, then choose Check again.";

    /// <summary>
    /// Builds the definitions from the machine's own locations.
    /// </summary>
    public static IReadOnlyList<BrowserDefinition> Definitions(BrowserEnvironment env) =>
    [
        new()
        {
            // Local joins the parts under LocalAppData, giving for example
            // LocalAppData\Microsoft\Edge\User Data. Chrome and Chromium both name chrome.exe, and
            // Opera and Opera GX both name opera.exe, so these entries are told apart only by
            // their PathMarkers; Opera also lists exclusions for the GX and Air folders.
            Id = "edge", Name = "Microsoft Edge", Engine = BrowserEngine.Chromium,
            ProcessName = "msedge.exe", PathMarkers = [@"\Microsoft\Edge\"],
            DataRoot = Local(env, "Microsoft", "Edge", "User Data"),
            BackgroundHelp = "Microsoft Edge can keep running after its windows close when \"Startup " +
                "boost\" or \"Continue running background extensions and apps\" is on. Turn them off " +
                "in Edge: Settings > System and performance. Or sign out of Windows and back in, " +
                "then choose Check again.",
        },
        new()
        {
            Id = "chrome", Name = "Google Chrome", Engine = BrowserEngine.Chromium,
            ProcessName = "chrome.exe", PathMarkers = [@"\Google\Chrome\"],
            DataRoot = Local(env, "Google", "Chrome", "User Data"),
            BackgroundHelp = "Google Chrome " + TrayHelp + " To stop this in future, turn off " +
                "\"Continue running background apps when Google Chrome is closed\" in Chrome: " +
                "Settings > System.",
        },
        new()
        {
            Id = "brave", Name = "Brave", Engine = BrowserEngine.Chromium,
            ProcessName = "brave.exe", PathMarkers = [@"\BraveSoftware\Brave-Browser\"],
            DataRoot = Local(env, "BraveSoftware", "Brave-Browser", "User Data"),
            BackgroundHelp = "Brave " + TrayHelp,
        },
        new()
        {
            Id = "vivaldi", Name = "Vivaldi", Engine = BrowserEngine.Chromium,
            ProcessName = "vivaldi.exe", PathMarkers = [@"\Vivaldi\"],
            DataRoot = Local(env, "Vivaldi", "User Data"),
            BackgroundHelp = "Vivaldi " + TrayHelp,
        },
        new()
        {
            Id = "chromium", Name = "Chromium", Engine = BrowserEngine.Chromium,
            ProcessName = "chrome.exe", PathMarkers = [@"\Chromium\"],
            DataRoot = Local(env, "Chromium", "User Data"),
            BackgroundHelp = "Chromium " + TrayHelp,
        },
        new()
        {
            Id = "opera", Name = "Opera", Engine = BrowserEngine.Chromium,
            ProcessName = "opera.exe", PathMarkers = [@"\Opera\"],
            PathExclusions = [@"\Opera GX\", @"\Opera Air\"],
            DataRoot = Roaming(env, "Opera Software", "Opera Stable"),
            LocalDataRoot = Local(env, "Opera Software", "Opera Stable"),
            SingleProfile = true,
            BackgroundHelp = "Opera " + TrayHelp,
        },
        new()
        {
            Id = "operagx", Name = "Opera GX", Engine = BrowserEngine.Chromium,
            ProcessName = "opera.exe", PathMarkers = [@"\Opera GX\"],
            DataRoot = Roaming(env, "Opera Software", "Opera GX Stable"),
            LocalDataRoot = Local(env, "Opera Software", "Opera GX Stable"),
            SingleProfile = true,
            BackgroundHelp = "Opera GX " + TrayHelp,
        },
        new()
        {
            Id = "firefox", Name = "Mozilla Firefox", Engine = BrowserEngine.Firefox,
            ProcessName = "firefox.exe",
            DataRoot = Roaming(env, "Mozilla", "Firefox"),
            LocalDataRoot = Local(env, "Mozilla", "Firefox"),
            BackgroundHelp = "Firefox is still running without a window, for example while it " +
                "finishes closing or installs an update. Wait a minute, then choose Check again. " +
                "If it stays, sign out of Windows and back in.",
        },
    ];

    /// <summary>
    /// Detects installed browsers and their profiles from disk alone.
    /// </summary>
    public static IReadOnlyList<DetectedBrowser> Detect(BrowserEnvironment env)
    {
        var result = new List<DetectedBrowser>();
        // The definitions are rebuilt from env on each call, so changed app-data locations are
        // picked up.
        foreach (var definition in Definitions(env))
        {
            // Any engine other than Firefox takes the Chromium path.
            var detected = definition.Engine == BrowserEngine.Firefox
                ? DetectFirefox(definition)
                : DetectChromium(definition);
            // Null means the data root or profiles.ini is missing; a browser with no usable
            // profiles still comes back non-null, carrying a note, and is listed.
            if (detected is not null)
            {
                result.Add(detected);
            }
        }
        return result;
    }

    // Folders Chromium-based browsers write into the profile tree that are not user profiles.
    private static readonly string[] IgnoredChromiumFolders = ["System Profile", "Guest Profile"];

    internal static DetectedBrowser? DetectChromium(BrowserDefinition definition)
    {
        // With no data root the browser counts as not installed, rather than installed with no
        // profiles.
        if (!Directory.Exists(definition.DataRoot))
        {
            return null;
        }

        // Single-profile browsers such as Opera keep their profile either in a Default subfolder
        // or directly in the data root.
        if (definition.SingleProfile)
        {
            var onlyProfile = Path.Combine(definition.DataRoot, "Default");
            // Default is preferred when it holds Preferences or History; otherwise the root itself
            // is tested.
            var dataDirectory = LooksLikeChromiumProfile(onlyProfile) ? onlyProfile : definition.DataRoot;
            if (!LooksLikeChromiumProfile(dataDirectory))
            {
                return new DetectedBrowser(definition, [], "No browser profile was found in its data folder.");
            }
            // Without a LocalDataRoot, the cache lookup falls back to the roaming data root.
            var cacheRoot = definition.LocalDataRoot ?? definition.DataRoot;
            // For example, with data in Roaming\...\Opera Stable\Default and a Local\...\Opera
            // Stable\Default folder present, the cache is that local Default; if the data sits in
            // the root, the cache is the local root when it exists, else the data folder.
            var cache = dataDirectory == onlyProfile && Directory.Exists(Path.Combine(cacheRoot, "Default"))
                ? Path.Combine(cacheRoot, "Default")
                : Directory.Exists(cacheRoot) ? cacheRoot : dataDirectory;
            return new DetectedBrowser(definition, [new BrowserProfile
            {
                // The Id is the folder name, so it reads "Default" or the data root's own name.
                Browser = definition, Id = Path.GetFileName(dataDirectory), DisplayName = "Main profile",
                DataDirectory = dataDirectory, CacheDirectory = cache,
            }], null);
        }

        // Maps a profile folder name to its visible name; the lookup ignores case, like the folder
        // checks below.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Stays null unless Local State exists and fails to read; that case is reported but does
        // not stop detection.
        string? note = null;
        var localState = Path.Combine(definition.DataRoot, "Local State");
        try
        {
            if (File.Exists(localState))
            {
                // The browser may be writing this file at the moment. Sharing it keeps
                // detection working while the browser is open; the catalogue is read for
                // display only, so a torn read cannot corrupt anything.
                using var stream = new FileStream(localState, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var document = JsonDocument.Parse(stream);
                // The names live under profile.info_cache, an object whose property names are the
                // profile folder names and whose values carry a "name" string.
                if (document.RootElement.TryGetProperty("profile", out var profile) &&
                    profile.TryGetProperty("info_cache", out var cache) &&
                    cache.ValueKind == JsonValueKind.Object)
                {
                    foreach (var info in cache.EnumerateObject())
                    {
                        if (info.Value.TryGetProperty("name", out var name) &&
                            name.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(name.GetString()))
                        {
                            // Blank or non-string names are skipped, so those folders fall back to
                            // their folder name.
                            names[info.Name] = name.GetString()!.Trim();
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            note = "The browser's list of profile names couldn't be read, so profiles are shown by folder name.";
        }

        var profiles = new List<BrowserProfile>();
        IEnumerable<string> observedProfileFolders;
        try
        {
            // ToList forces the whole listing inside the try; a lazy enumeration would throw from
            // the foreach below, outside this catch.
            observedProfileFolders = Directory.EnumerateDirectories(definition.DataRoot).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Even names already read from Local State are dropped here, since no folders can be
            // matched to them.
            return new DetectedBrowser(definition, [], "Windows didn't allow PC Care to open this browser's data folder.");
        }

        foreach (var folder in observedProfileFolders)
            {
                var folderName = Path.GetFileName(folder);
                // Folders without Preferences or History, and the system and guest folders, are
                // never profiles.
                if (IgnoredChromiumFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase) ||
                    !LooksLikeChromiumProfile(folder))
                {
                    continue;
                }
                // Only the real profile folders: a folder that is a profile but is not
                // recorded in Local State (and is neither the default one nor a "Profile N"
                // one) is ignored rather than guessed at.
                if (!folderName.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                    !folderName.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) &&
                    !names.ContainsKey(folderName))
                {
                    continue;
                }
                // Falls back to the folder name, e.g. "Profile 3", when Local State gave no name.
                var display = names.TryGetValue(folderName, out var name) ? name : folderName;
                // Chromium profiles keep their cache inside the profile folder, so both
                // directories are the same.
                profiles.Add(new BrowserProfile
                {
                    Browser = definition, Id = folderName, DisplayName = display,
                    DataDirectory = folder, CacheDirectory = folder,
                });
            }

        // Two profiles can carry the same visible name, so disambiguate with the folder.
        var duplicates = profiles.GroupBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1).SelectMany(g => g).ToHashSet();
        // Names are compared case-insensitively in the current culture: two profiles named "Work"
        // and "work" in Default and Profile 2 become "Work (Default)" and "work (Profile 2)".
        // Profiles whose names are unique keep them unchanged.
        profiles = [.. profiles.Select(p => duplicates.Contains(p)
            ? p with { DisplayName = $"{p.DisplayName} ({p.Id})" }
            : p)];

        // List.Sort is not stable, so profiles with the same order key, such as several
        // non-numbered folders, keep no guaranteed relative order.
        profiles.Sort((a, b) => ProfileOrder(a.Id).CompareTo(ProfileOrder(b.Id)));

        // An empty list replaces any Local State note with the no-profile message.
        return new DetectedBrowser(definition, profiles,
            profiles.Count == 0 ? "No browser profile was found in its data folder." : note);
    }

    /// <summary>
    /// Default ranks 0, "Profile N" ranks N+1 (for example "Profile 3" gives 4), and anything else
    /// ranks last.
    /// </summary>
    private static int ProfileOrder(string id)
    {
        if (id.Equals("Default", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        // AsSpan(8) skips the eight characters of "Profile ". NumberStyles.None rejects signs and
        // spaces, so "Profile -1" or "Profile  2" go last.
        return id.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(id.AsSpan(8), System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number + 1
            : int.MaxValue;
    }

    /// <summary>
    /// Either file is enough to count the folder as a profile.
    /// </summary>
    private static bool LooksLikeChromiumProfile(string folder) =>
        File.Exists(Path.Combine(folder, "Preferences")) || File.Exists(Path.Combine(folder, "History"));

    internal static DetectedBrowser? DetectFirefox(BrowserDefinition definition)
    {
        var iniPath = Path.Combine(definition.DataRoot, "profiles.ini");
        // Without profiles.ini, Firefox counts as not installed.
        if (!File.Exists(iniPath))
        {
            return null;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(iniPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DetectedBrowser(definition, [],
                "Firefox's list of profiles (profiles.ini) couldn't be read.");
        }

        var profiles = new List<BrowserProfile>();
        // Only sections such as [Profile0] are profiles; [General] and install sections are
        // skipped.
        foreach (var section in IniSections(lines).Where(s =>
                     s.Name.StartsWith("Profile", StringComparison.OrdinalIgnoreCase)))
        {
            if (!section.Values.TryGetValue("Path", out var rawPath) || string.IsNullOrWhiteSpace(rawPath))
            {
                continue;
            }
            // A missing IsRelative means relative; when it is present, only a trimmed "1" counts
            // as relative.
            var isRelative = !section.Values.TryGetValue("IsRelative", out var rel) || rel.Trim() == "1";
            // profiles.ini uses forward slashes, so "Profiles/abc.default" becomes
            // "Profiles\abc.default" on Windows.
            var relative = rawPath.Trim().Replace('/', Path.DirectorySeparatorChar);
            string dataDirectory, cacheDirectory;
            try
            {
                // A relative path resolves against the roaming root for data and the local root
                // for cache. An absolute path uses one folder for both.
                dataDirectory = isRelative ? Path.GetFullPath(Path.Combine(definition.DataRoot, relative)) : Path.GetFullPath(relative);
                cacheDirectory = isRelative && definition.LocalDataRoot is { } cacheRoot
                    ? Path.GetFullPath(Path.Combine(cacheRoot, relative))
                    : dataDirectory;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed path drops only this profile, not the whole browser.
                continue;
            }
            // Stale entries whose folder no longer exists are left out.
            if (!Directory.Exists(dataDirectory))
            {
                continue;
            }
            var displayName = section.Values.TryGetValue("Name", out var name) && !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : Path.GetFileName(dataDirectory);
            profiles.Add(new BrowserProfile
            {
                Browser = definition, Id = rawPath.Trim(), DisplayName = displayName,
                DataDirectory = dataDirectory, CacheDirectory = cacheDirectory,
            });
        }

        return new DetectedBrowser(definition, profiles,
            profiles.Count == 0 ? "No Firefox profile folder was found." : null);
    }

    /// <summary>
    /// A deliberately small INI reader for <c>profiles.ini</c>: sections and
    /// <c>Key=Value</c> pairs, nothing else.
    /// </summary>
    internal static IEnumerable<IniSection> IniSections(IEnumerable<string> lines)
    {
        // Key lines that appear before the first section header are discarded, because there is no
        // section yet.
        IniSection? current = null;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Blank lines and lines starting with ';' or '#' are treated as comments.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // The finished section is yielded when the next header starts; this is a lazy
                // iterator, so sections are produced as lines are read.
                if (current is not null)
                {
                    yield return current;
                }
                // Section names are trimmed inside the brackets, and keys are matched
                // case-insensitively.
                current = new IniSection(line[1..^1].Trim(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                continue;
            }
            var separator = line.IndexOf('=');
            // separator > 0 ignores lines without '=' and lines that begin with it, since they
            // have no key.
            if (current is not null && separator > 0)
            {
                // Keys are trimmed but values are not, which is why callers trim them. A repeated
                // key keeps its last value.
                current.Values[line[..separator].Trim()] = line[(separator + 1)..];
            }
        }
        // The last section has no following header, so it is yielded here.
        if (current is not null)
        {
            yield return current;
        }
    }

    internal sealed record IniSection(string Name, Dictionary<string, string> Values);

    /// <summary>
    /// The app-data root comes first, followed by the given folder parts in order.
    /// </summary>
    private static string Local(BrowserEnvironment env, params string[] parts) =>
        Path.Combine([env.LocalAppData, .. parts]);

    private static string Roaming(BrowserEnvironment env, params string[] parts) =>
        Path.Combine([env.RoamingAppData, .. parts]);
}
