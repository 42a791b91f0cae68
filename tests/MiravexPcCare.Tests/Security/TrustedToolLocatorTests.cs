/*
 * Checks how TrustedToolLocator picks the MpCmdRun and MRT paths from a FakeLocations object whose
 * directories, files, links, service image path and bitness each test edits. One locator instance
 * is reused while the object changes, so each assertion relies on the locator reading the current
 * state on every call. The order tested is the service's own folder if it is a listed version
 * folder, then the newest version folder, then Program Files. Links are skipped, and when nothing
 * is left the result carries a null Path and a Problem text.
 */
using Miravex.PcCare.Security.Execution;

namespace Miravex.PcCare.Tests.Security;

public sealed class TrustedToolLocatorTests
{
    /// <summary>
    /// Every expected path is built from this root, so the assertions compare plain strings.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "locator-root");

    /// <summary>
    /// Builds the expected MpCmdRun path inside a folder, using the locator's own file-name
    /// constant.
    /// </summary>
    private static string MpCmdRun(string folder) => Path.Combine(folder, TrustedToolLocator.MpCmdRunFileName);

    [Fact]
    public void MpCmdRun_is_taken_from_the_service_folder_then_the_newest_platform_then_Program_Files()
    {
        var system = new FakeLocations(Root);
        var programFiles = Path.Combine(system.ProgramFiles64!, "Windows Defender");
        var older = system.PlatformFolder("4.18.23110.3-0");
        var newer = system.PlatformFolder("4.18.24090.11-0");
        // A folder name that isn't a version, so it must never rank as the newest.
        var stray = system.PlatformFolder("backup");
        system.Directories.AddRange([older, newer, stray]);
        // MpCmdRun exists in all four folders, so only the ranking decides which one is returned.
        foreach (var folder in new[] { programFiles, older, newer, stray }) system.Files.Add(MpCmdRun(folder));
        var locator = new TrustedToolLocator(system);

        // A stray folder name never counts, so the newest version folder wins over Program Files.
        Assert.Equal(MpCmdRun(newer), locator.FindMpCmdRun().Path);

        // The service's own folder comes first, but only when it is a trusted Defender folder.
        system.DefenderServiceImagePath = $"\"{Path.Combine(older, "MsMpEng.exe")}\" -s";
        // The quoted executable path is followed by an argument, and the folder of that executable
        // wins over the newer version folder.
        Assert.Equal(MpCmdRun(older), locator.FindMpCmdRun().Path);
        // The service points into the stray folder, which is refused, so the choice falls back to
        // the newest version folder.
        system.DefenderServiceImagePath = $"\"{Path.Combine(stray, "MsMpEng.exe")}\"";
        Assert.Equal(MpCmdRun(newer), locator.FindMpCmdRun().Path);
        // An unquoted path with an unexpanded environment variable also leads to the newest
        // version folder.
        system.DefenderServiceImagePath = "%ProgramFiles%\\Windows Defender\\MsMpEng.exe";
        Assert.Equal(MpCmdRun(newer), locator.FindMpCmdRun().Path);

        // A link falls through to the next candidate; with none left, the problem is named.
        system.Links.Add(MpCmdRun(newer));
        // With the newest copy marked as a link, the older version folder is next, ahead of
        // Program Files.
        Assert.Equal(MpCmdRun(older), locator.FindMpCmdRun().Path);
        system.Files.Clear();
        var none = locator.FindMpCmdRun();
        Assert.Null(none.Path);
        Assert.Contains("MpCmdRun.exe", none.Problem);
    }

    [Fact]
    public void MRT_is_found_in_the_native_system_folder_and_a_link_is_refused()
    {
        // A 32-bit process on this setup is expected to reach MRT through the Sysnative folder
        // under the Windows directory.
        var system = new FakeLocations(Root) { Is64BitProcess = false };
        var sysnative = Path.Combine(system.WindowsDirectory, "Sysnative", TrustedToolLocator.MrtFileName);
        var locator = new TrustedToolLocator(system);

        // No file is registered yet, so nothing is found.
        Assert.Null(locator.FindMrt().Path);

        system.Files.Add(sysnative);
        Assert.Equal(sysnative, locator.FindMrt().Path);

        // The same path registered as a link is refused outright rather than returned.
        system.Links.Add(sysnative);
        var link = locator.FindMrt();
        Assert.Null(link.Path);
        Assert.Contains("isn't a normal file", link.Problem);
    }
}
