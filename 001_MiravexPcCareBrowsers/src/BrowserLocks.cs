namespace Miravex.PcCare.Browsers;

/// <summary>
/// Reports whether a browser has its own profile data open.
/// </summary>
public static class BrowserLocks
{
    /// <summary>
    /// Determines whether the supplied browser data is locked by the browser itself.
    /// </summary>
    /// <remarks>
    /// Only Chromium data roots are probed, through their shared lock file.
    /// Firefox locks individual profiles; see <see cref="IsProfileLocked"/>.
    /// </remarks>
    public static bool IsDataLocked(
        BrowserDefinition browser,
        IReadOnlyList<BrowserProfile> profiles)
    {
        // Any other engine reports false here even when it is running; the profiles argument is
        // not consulted.
        return browser.Engine == BrowserEngine.Chromium
               && IsFileLocked(Path.Combine(browser.DataRoot, "lockfile"));
    }

    /// <summary>
    /// Determines whether a specific browser profile is locked by its browser.
    /// </summary>
    public static bool IsProfileLocked(BrowserProfile profile)
    {
        return profile.Browser.Engine is BrowserEngine.Firefox
            ? IsFileLocked(Path.Combine(profile.DataDirectory, "parent.lock"))
            : IsFileLocked(Path.Combine(profile.Browser.DataRoot, "lockfile"));
    }

    internal static bool IsFileLocked(string path)
    {
        // A missing lock file counts as unlocked, so a browser that has never run is not reported
        // as busy.
        if (!File.Exists(path)) return false;

        try
        {
            // Opening with no sharing fails while another process holds the file, which is the
            // signal that the browser is running.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // An access-denied error is treated as locked as well, so the caller backs off instead
            // of proceeding.
            return true;
        }
    }
}
