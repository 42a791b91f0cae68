/*
 * Lays out files with set sizes, timestamps and attributes under a temp folder. It runs the
 * temp-file scanner, allowlist resolution, the per-file eligibility rules and the cleanup engine
 * against them, and checks the counts, skip reasons and refusals they report. The clock is the
 * fixed Now, and the minimum age is seven days. Files stamped at Old (30 days back) can therefore
 * qualify, and files stamped near Now are skipped as recent. Each test gets its own folder from
 * TempFolder, and Dispose removes it.
 */
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.Tests.Cleanup;

public sealed class ScanningTests : IDisposable
{
    private static readonly DateTime Now = new(2025, 3, 5, 12, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Old = Now.AddDays(-30);
    /// <summary>
    /// Age is measured from Now rather than the real clock, so the stamps TestFiles writes alone
    /// decide eligibility.
    /// </summary>
    private static readonly TempScanOptions Week = new(TimeSpan.FromDays(7), Now);

    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private string At(params string[] parts) => Path.Combine([_temp.Path, .. parts]);

    // The profile and LocalAppData are protected, as on Windows; the categories sit inside them.
    private FakeKnownFolders Folders(string? temp = null, string? local = null) =>
        new(temp ?? At("Local", "Temp"), local ?? At("Local"), _temp.Path, [_temp.Path, At("Local"), At("Documents")]);

    /// <summary>
    /// Progress is passed as null. The token lets a test start with cancellation already requested.
    /// </summary>
    private static Task<TempScanResult> Scan(IReadOnlyList<ResolvedCategory> categories, TempScanOptions options,
        CancellationToken token = default) =>
        new TempFileScanner(new QuietLog()).ScanAsync(categories, options, null, token);

    [Fact]
    public async Task Scan_offers_old_files_under_each_root_and_skips_the_rest_with_reasons()
    {
        var oldTmp = TestFiles.Write(At("Local", "Temp", "old.tmp"), 100, Old);
        TestFiles.Write(At("Local", "Temp", "new.tmp"), 50, Now.AddHours(-1));
        var readOnly = TestFiles.Write(At("Local", "Temp", "readonly.tmp"), 10, Old);
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        var deep = TestFiles.Write(At("Local", "Temp", "a", "b", "deep.log"), 200, Old);
        var dump = TestFiles.Write(At("Local", "CrashDumps", "app.exe.1.dmp"), 300, Old);
        TestFiles.Write(At("Local", "CrashDumps", "notes.txt"), 5, Old);
        // A link out of the root is reported, never followed.
        TestFiles.Write(At("Elsewhere", "precious.doc"), 7, Old);
        Directory.CreateSymbolicLink(At("Local", "Temp", "link"), At("Elsewhere"));
        var locked = Directory.CreateDirectory(At("Local", "Temp", "locked")).FullName;
        // With every permission removed, most accounts cannot list the folder. The probe below
        // records whether this process is really refused, and the Inaccessible assertion follows
        // that result.
        File.SetUnixFileMode(locked, UnixFileMode.None);
        bool denied;
        try { Directory.GetFiles(locked); denied = false; } catch (UnauthorizedAccessException) { denied = true; }

        try
        {
            var result = await Scan(CleanupAllowlist.Resolve(Folders()), Week);

            Assert.False(result.Cancelled);
            Assert.Equal(7, result.MinimumAgeDays);
            // The eligible bytes are 100 + 200 + 300 = 600. Both sides are ordered because the
            // scan's own order is not asserted.
            Assert.Equal(new[] { oldTmp, deep, dump }.Order(), result.EligibleFiles.Select(f => f.FullPath).Order());
            Assert.Equal(600, result.EligibleBytes);
            Assert.Equal("Not changed for 30 days", result.EligibleFiles.Single(f => f.FullPath == oldTmp).Reason);
            // Six regular files are examined: the three eligible ones, new.tmp, readonly.tmp and
            // notes.txt. The link and the locked folder do not count as files.
            Assert.Equal(6, result.FilesExamined);
            Assert.Equal(
                new Dictionary<string, SkipReason>
                {
                    ["new.tmp"] = SkipReason.RecentlyModified, ["readonly.tmp"] = SkipReason.ReadOnly,
                    ["link"] = SkipReason.ReparsePoint, ["notes.txt"] = SkipReason.Excluded,
                },
                result.SkippedItems.ToDictionary(s => Path.GetFileName(s.FullPath), s => s.Reason));
            Assert.Equal(4, result.SkippedTotal);
            // The locked folder is expected under the user-temp category only when the probe was
            // refused.
            if (denied)
                Assert.Equal(("user-temp", locked), (result.Inaccessible.Single().CategoryIdOrRoot, result.Inaccessible.Single().Path));
            else
                Assert.Empty(result.Inaccessible);

            var dumps = result.Categories.Single(c => c.CategoryId == "crash-dumps");
            Assert.Equal((true, 2, 1, 300L), (dumps.RootExists, dumps.FilesExamined, dumps.EligibleFiles, dumps.EligibleBytes));
            Assert.False(result.Categories.Single(c => c.CategoryId == "shader-cache").RootExists);
            // Every allowlist category appears in the result, including shader-cache, whose root
            // does not exist.
            Assert.Equal(CleanupAllowlist.Definitions.Count, result.Categories.Count);

            // The history line counts by the stable reason ids.
            var entry = HistoryMapping.FromScan(result);
            Assert.Equal(1, entry.SkipReasons["recently-modified"]);
            Assert.Equal(1, entry.SkipReasons["read-only"]);
            Assert.Equal((3, 600L, 4), (entry.EligibleFiles, entry.EligibleBytes, entry.FilesSkipped));
        }
        finally
        {
            // Permissions and the read-only flag are restored so Dispose can delete the folder.
            File.SetUnixFileMode(locked, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetAttributes(readOnly, FileAttributes.Normal);
        }
    }

    [Fact]
    public async Task Scan_keeps_to_the_depth_and_row_limits_and_returns_partial_results_when_cancelled()
    {
        TestFiles.Write(At("Local", "Temp", "new1.tmp"), 1, Now);
        TestFiles.Write(At("Local", "Temp", "new2.tmp"), 1, Now);
        TestFiles.Write(At("Local", "Temp", "a", "b", "deep.log"), 1, Old);
        // Resolve keeps the definitions' order, so this takes only the user-temp category.
        var userTemp = CleanupAllowlist.Resolve(Folders()).Take(1).ToList();

        // MaxDepth 1 stops at Temp/a, so a/b is reported inaccessible and deep.log is never seen.
        // MaxSkippedItems 1 lists only one of the two recent files, while SkippedTotal and
        // SkipCounts still count both.
        var limited = await Scan(userTemp, Week with { MaxDepth = 1, MaxSkippedItems = 1 });
        Assert.Empty(limited.EligibleFiles);
        Assert.Equal(At("Local", "Temp", "a", "b"), limited.Inaccessible.Single().Path);
        Assert.Single(limited.SkippedItems);
        Assert.Equal(2, limited.SkippedTotal);
        Assert.Equal(2, limited.SkipCounts[SkipReason.RecentlyModified]);

        // A token that is already cancelled yields a result flagged Cancelled with nothing
        // examined, rather than an exception.
        var cancelled = await Scan(userTemp, Week, new CancellationToken(canceled: true));
        Assert.True(cancelled.Cancelled);
        Assert.Equal(0, cancelled.FilesExamined);
    }

    [Fact]
    public async Task Resolve_refuses_protected_linked_and_unknown_roots_and_the_scan_leaves_them_alone()
    {
        TestFiles.Write(At("old.tmp"), 1, Old);
        Directory.CreateDirectory(At("Real"));
        Directory.CreateSymbolicLink(At("Linked"), At("Real"));

        // %TEMP% pointing at the profile itself, and LocalAppData unknown.
        var resolved = CleanupAllowlist.Resolve(Folders(temp: _temp.Path + Path.DirectorySeparatorChar, local: ""));
        Assert.Equal(CleanupAllowlist.Definitions.Select(d => d.Id), resolved.Select(c => c.Id));
        Assert.All(resolved, c => Assert.False(c.IsAvailable));
        Assert.Null(resolved.Single(c => c.Id == "crash-dumps").RootPath);
        Assert.Equal(_temp.Path, resolved[0].RootPath);

        // A temp root that is a symbolic link is refused, while the real folder it points to is
        // accepted.
        var linked = CleanupAllowlist.Resolve(Folders(temp: At("Linked")))[0];
        Assert.False(linked.IsAvailable);
        Assert.True(CleanupAllowlist.Resolve(Folders(temp: At("Real")))[0].IsAvailable);

        // Scanning only unavailable categories examines nothing, so old.tmp at the profile root is
        // never offered.
        var result = await Scan(resolved, Week);
        Assert.Empty(result.EligibleFiles);
        Assert.Equal(0, result.FilesExamined);
        Assert.All(result.Categories, c => Assert.NotNull(c.UnavailableReason));
    }

    /// <summary>
    /// Each row gives the attributes, the file name, the days from Now of the last write and of
    /// creation, and the expected skip reason, where null means eligible. Both times must be at
    /// least seven days back: a recent creation and a future write both count as recently modified,
    /// and exactly seven days passes.
    /// </summary>
    [Theory]
    [InlineData(FileAttributes.Normal, "a.tmp", -30, -30, null)]
    [InlineData(FileAttributes.System, "a.tmp", -30, -30, SkipReason.System)]
    [InlineData((FileAttributes)0x400000, "a.tmp", -30, -30, SkipReason.CloudPlaceholder)]
    [InlineData(FileAttributes.Normal, "a.tmp", -30, -1, SkipReason.RecentlyModified)] // copied in recently
    [InlineData(FileAttributes.Normal, "a.tmp", 3, -30, SkipReason.RecentlyModified)] // stamped in the future
    [InlineData(FileAttributes.Normal, "a.tmp", -7, -7, null)] // exactly the minimum age
    [InlineData(FileAttributes.Normal, "a.txt", -30, -30, SkipReason.Excluded)]
    public void FileEligibility_applies_attribute_age_and_name_rules(FileAttributes attributes, string name,
        int writeDays, int createdDays, SkipReason? expected)
    {
        // a.txt is judged by the crash-dumps definition, which rejects its name as Excluded; every
        // other row uses user-temp.
        var definition = CleanupAllowlist.Definitions.Single(d => d.Id == (name == "a.txt" ? "crash-dumps" : "user-temp"));
        Assert.Equal(expected, FileEligibility.Evaluate(attributes, name, Now.AddDays(writeDays), Now.AddDays(createdDays),
            definition, TimeSpan.FromDays(7), Now));
    }

    [Fact]
    public async Task CleanupEngine_refuses_a_locked_plan_before_touching_anything()
    {
        var file = TestFiles.Write(At("Local", "Temp", "old.tmp"), 10, Old);
        var categories = CleanupAllowlist.Resolve(Folders());
        var scan = await Scan(categories, Week);
        // The engine receives a real scan result holding old.tmp, but it is built with a locked
        // plan.
        var engine = new CleanupEngine(new FakeMetrics(), new QuietLog(), toolAccess: LockedPlan.Access);

        var refused = await Assert.ThrowsAsync<ToolsLockedException>(() =>
            engine.ExecuteAsync(new CleanupRequest(scan.EligibleFiles, categories, TimeSpan.FromDays(7)), null, default));
        // The refusal names the Cleanup area, and the file still existing shows that nothing was
        // deleted first.
        Assert.Equal(ToolArea.Cleanup, refused.Area);
        Assert.True(File.Exists(file));
    }
}
