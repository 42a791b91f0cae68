namespace Miravex.PcCare.Startup;

/// <summary>
/// Decides what a startup entry is and how it may be changed. An entry is protected when its name, its file's
/// publisher or the location of its target marks it as part of Windows or a security product.
/// </summary>
public static class StartupClassifier
{
    /// <summary>
    /// Matched by substring against the lowercased company name, so "norton" also covers
    /// "nortonlifelock" and any publisher whose name contains one of these.
    /// </summary>
    private static readonly string[] SecurityPublishers =
    [
        "avast", "avg technologies", "avira", "bitdefender", "bullguard", "check point", "crowdstrike",
        "cylance", "eset", "f-secure", "fortinet", "gen digital", "kaspersky", "malwarebytes", "mcafee",
        "nortonlifelock", "norton", "panda security", "sentinelone", "sophos", "symantec", "trend micro",
        "webroot", "withsecure", "zonealarm",
    ];

    private static readonly string[] ProtectedNames =
        ["SecurityHealth", "Windows Defender", "WindowsDefender", "MSASCui"];

    public const string MiravexValueName = "MiravexPcCare";

    /// <summary>
    /// Adjusts an entry's friendly name and how it may be changed.
    /// The app's own per-user Run entry is labelled plainly; protected and run-once entries get no switch;
    /// entries set up for every account are directed to Windows settings; other per-user entries with a key
    /// get a toggle.
    /// </summary>
    public static StartupEntry Classify(StartupEntry entry, string windowsDirectory)
    {
        // The app's own entry is checked before protection so the publisher and path rules never
        // hide its label.
        if (entry.Source == StartupSourceKind.RegistryRun && entry.Scope == StartupScope.CurrentUser &&
            string.Equals(entry.ItemKey, MiravexValueName, StringComparison.OrdinalIgnoreCase))
        {
            return entry with
            {
                FriendlyName = "Miravex PC Care",
                Control = StartupControlKind.Miravex,
                ControlNote = "Starts quietly in the notification area so your reminders can appear. " +
                              "Exiting it stops reminders until you sign in again.",
            };
        }
        if (IsProtected(entry, windowsDirectory))
            return entry with
            {
                Control = StartupControlKind.None,
                ControlNote = "Part of Windows or your security software. PC Care doesn't switch it off; " +
                              "use Windows Security or the product's own settings.",
            };

        // Packaged apps keep whatever control and note they arrived with.
        if (entry.Source == StartupSourceKind.PackagedApp) return entry;

        if (entry.Source == StartupSourceKind.RegistryRunOnce)
            return entry with { Control = StartupControlKind.None, ControlNote = "Runs only once, at the next sign-in." };

        // An entry already marked with no control keeps its note, falling back to a default only
        // when none was set.
        if (entry.Control == StartupControlKind.None)
            return entry with { ControlNote = entry.ControlNote ?? "Built into Windows." };
        if (entry.Scope == StartupScope.AllUsers)
            return entry with
            {
                Control = StartupControlKind.WindowsSettings,
                ControlNote = "Set up for every account on this PC. Change it in Windows settings " +
                              "(it may ask for an administrator).",
            };
        // A toggle needs an item key to name the StartupApproved value; without one the user is
        // sent to Windows settings.
        if (!string.IsNullOrEmpty(entry.ItemKey))
            return entry with { Control = StartupControlKind.Toggle, ControlNote = null };
        return entry with { Control = StartupControlKind.WindowsSettings, ControlNote = "Change this one in Windows settings." };
    }

    public static bool IsProtected(StartupEntry entry, string windowsDirectory)
    {
        // A name match alone protects the entry, even when its file details or target are missing.
        if (ProtectedNames.Any(n => entry.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) return true;

        var company = entry.CompanyFromFileDetails?.ToLowerInvariant() ?? "";
        if (company.Length > 0 && SecurityPublishers.Any(p => company.Contains(p, StringComparison.Ordinal)))
            return true;

        var target = entry.TargetPath;
        if (string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            var full = Path.GetFullPath(target);
            // The trailing backslash keeps a sibling folder such as "C:\WindowsApps" from matching
            // "C:\Windows".
            var windowsRoot = Path.GetFullPath(windowsDirectory).TrimEnd('\\') + '\\';
            return full.StartsWith(windowsRoot, StringComparison.OrdinalIgnoreCase)
                || full.Contains(@"\Windows Defender\", StringComparison.OrdinalIgnoreCase)
                || full.Contains(@"\Microsoft\Windows Defender", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A target path that can't be normalised is treated as unprotected rather than failing
            // classification.
            return false;
        }
    }
}
