/*
 * Seeds a throwaway Chrome profile and Firefox profile under a temp folder, including SQLite
 * History, Cookies and places databases written through Microsoft.Data.Sqlite. It then drives
 * BrowserCleanupService through Detect, Analyze and Clean, and reopens the databases to see which
 * rows survived. FakeProcesses stands in for the running-browser check, so a test can mark a
 * browser open between Analyze and Clean. Each test gets its own folder from the constructor, and
 * Dispose deletes it. The locked-plan test swaps Service for a service that refuses the tool.
 */
using Microsoft.Data.Sqlite;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Core.Entitlements;

namespace Miravex.PcCare.Tests.Browsers;

/// <summary>
/// A Chrome profile and a Firefox profile laid out under a temp folder as the browsers lay them out on
/// Windows, run through Detect, Analyze and Clean. History rows are made 40 days ago ("old") and one
/// day ago ("recent"); the range is the last 7 days.
/// </summary>
public sealed class BrowserCleanupTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly FakeProcesses _processes = new();
    private readonly string _chrome, _firefox, _firefoxCache;
    /// <summary>
    /// Both moments are taken once, against the real clock, when the class loads. Old lies outside
    /// a 7-day range and Recent lies inside it.
    /// </summary>
    private static readonly DateTimeOffset Old = DateTimeOffset.UtcNow.AddDays(-40), Recent = DateTimeOffset.UtcNow.AddDays(-1);

    public BrowserCleanupTests()
    {
        // Local and Roaming are the two AppData roots given to BrowserEnvironment. Chrome's data
        // and Firefox's cache go under Local, and Firefox's profile goes under Roaming.
        string local = Path.Combine(_temp.Path, "Local"), roaming = Path.Combine(_temp.Path, "Roaming");
        string userData = Path.Combine(local, "Google", "Chrome", "User Data");
        _chrome = Path.Combine(userData, "Default");
        Write(Path.Combine(_chrome, "Preferences"), "{}");
        // Detect takes the profile's display name, "Person 1", from info_cache in Local State.
        Write(Path.Combine(userData, "Local State"), """{"profile":{"info_cache":{"Default":{"name":"Person 1"}}}}""");
        // Together with the 500-byte Code Cache file, this gives the Chrome cache figures the
        // first test expects: 2 items and 1500 bytes.
        Write(Path.Combine(_chrome, "Cache", "Cache_Data", "f_000001"), new string('a', 1000));
        Write(Path.Combine(_chrome, "Code Cache", "js", "index"), new string('b', 500));
        // One site database and one extension database: clearing cookies is expected to delete the
        // site's folder and keep the extension's file.
        Write(Path.Combine(_chrome, "IndexedDB", "https_mail.example.com_0.indexeddb.leveldb", "000003.log"), "site");
        Write(Path.Combine(_chrome, "IndexedDB", "chrome_extension_0.indexeddb.leveldb", "000003.log"), "extension");

        // Page 1 has two old visits, page 2 has two recent ones and page 3 has one of each. A
        // 7-day range selects visits 3, 4 and 6, which is 3 items on 2 pages. The meta rows carry
        // the format version that the third test raises.
        Sql(Path.Combine(_chrome, "History"),
            "CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT); INSERT INTO meta VALUES ('version','70'),('last_compatible_version','16');",
            "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT, visit_count INTEGER, typed_count INTEGER, last_visit_time INTEGER);",
            "CREATE TABLE visits(id INTEGER PRIMARY KEY, url INTEGER, visit_time INTEGER, transition INTEGER);",
            "INSERT INTO urls VALUES (1,'https://old.example/',2,0,0),(2,'https://new.example/',2,0,0),(3,'https://both.example/',2,0,0);",
            $"INSERT INTO visits VALUES (1,1,{Chromium(Old)},0),(2,1,{Chromium(Old)},0),(3,2,{Chromium(Recent)},1),(4,2,{Chromium(Recent)},0),(5,3,{Chromium(Old)},0),(6,3,{Chromium(Recent)},0);");
        // Three cookies on two hosts give 3 items in 2 groups.
        Sql(Path.Combine(_chrome, "Network", "Cookies"),
            "CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT); INSERT INTO meta VALUES ('version','24'),('last_compatible_version','24');",
            "CREATE TABLE cookies(host_key TEXT, name TEXT, creation_utc INTEGER);",
            "INSERT INTO cookies VALUES ('.a.example','s',1),('.a.example','t',2),('.b.example','s',3);");

        string firefoxRoot = Path.Combine(roaming, "Mozilla", "Firefox");
        // The Path entry is relative to the Firefox root, so Detect resolves it to _firefox.
        Write(Path.Combine(firefoxRoot, "profiles.ini"), "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default-release\nIsRelative=1\nPath=Profiles/x.default\n");
        _firefox = Path.Combine(firefoxRoot, "Profiles", "x.default");
        // The cache sits under Local, apart from the Roaming profile. Detect is expected to report
        // the parent of cache2 as CacheDirectory.
        _firefoxCache = Path.Combine(local, "Mozilla", "Firefox", "Profiles", "x.default", "cache2");
        Write(Path.Combine(_firefoxCache, "entries", "ABC"), new string('c', 300));
        // Place 3 is bookmarked (foreign_count 1). Place 4 has only a download visit (type 7).
        // Place 5 is bookmarked and has one old and one recent visit. The browsing visits in range
        // are 2, 3 and 6, on three places; visit 4 is left out as a download.
        Sql(Path.Combine(_firefox, "places.sqlite"),
            "PRAGMA user_version = 80;",
            "CREATE TABLE moz_places(id INTEGER PRIMARY KEY, url TEXT, visit_count INTEGER, last_visit_date INTEGER, foreign_count INTEGER);",
            "CREATE TABLE moz_historyvisits(id INTEGER PRIMARY KEY, place_id INTEGER, visit_date INTEGER, visit_type INTEGER);",
            "INSERT INTO moz_places VALUES (1,'https://old.example/',1,0,0),(2,'https://new.example/',1,0,0),(3,'https://bookmarked.example/',1,0,1),(4,'https://file.example/a.zip',0,0,0),(5,'https://both.example/',2,0,1);",
            $"INSERT INTO moz_historyvisits VALUES (1,1,{Firefox(Old)},1),(2,2,{Firefox(Recent)},1),(3,3,{Firefox(Recent)},1),(4,4,{Firefox(Recent)},7),(5,5,{Firefox(Old)},1),(6,5,{Firefox(Recent)},1);");
        // Two cookies on one host give 2 items in 1 group.
        Sql(Path.Combine(_firefox, "cookies.sqlite"),
            "PRAGMA user_version = 12;",
            "CREATE TABLE moz_cookies(id INTEGER PRIMARY KEY, host TEXT, name TEXT);",
            "INSERT INTO moz_cookies(host, name) VALUES ('.a.example','s'),('.a.example','t');");

        // The service finds both profiles from the two roots alone, and it asks the fake process
        // list whether a browser is open.
        Service = new BrowserCleanupService(new BrowserEnvironment(local, roaming), _processes, new QuietLog());
    }

    /// <summary>
    /// The setter exists so the locked-plan test can replace the service after taking an analysis
    /// with the working one.
    /// </summary>
    private BrowserCleanupService Service { get; set; }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void Detect_analyze_and_clean_remove_the_chosen_range_and_keep_the_rest()
    {
        var detected = Service.Detect();
        // The index-based lookups below, here and in the other tests, rely on Chrome coming before
        // Firefox.
        Assert.Equal(["chrome", "firefox"], detected.Select(d => d.Definition.Id));
        var chrome = Assert.Single(detected[0].Profiles);
        var firefox = Assert.Single(detected[1].Profiles);
        Assert.Equal(("Person 1", "chrome/Default"), (chrome.DisplayName, chrome.Key));
        Assert.Equal(("default-release", _firefox, Path.GetDirectoryName(_firefoxCache)), (firefox.DisplayName, firefox.DataDirectory, firefox.CacheDirectory));

        var analysis = Service.Analyze(new CleanupSelection([chrome, firefox], DataCategory.Cache | DataCategory.Cookies | DataCategory.History, HistoryRange.LastDays(7)));
        Assert.All(analysis.Profiles, p => Assert.True(p.CanClean));
        var (chromeAnalysis, firefoxAnalysis) = (analysis.Profiles[0], analysis.Profiles[1]);
        Assert.Equal([DataCategory.Cache, DataCategory.Cookies, DataCategory.History], chromeAnalysis.Categories.Select(c => c.Category));
        Assert.Equal((2L, 1500L), (chromeAnalysis.For(DataCategory.Cache)!.Items, chromeAnalysis.For(DataCategory.Cache)!.ReclaimableBytes));
        Assert.Equal((3L, 2L), (chromeAnalysis.For(DataCategory.Cookies)!.Items, chromeAnalysis.For(DataCategory.Cookies)!.Groups));
        Assert.Equal((3L, 2L), (chromeAnalysis.For(DataCategory.History)!.Items, chromeAnalysis.For(DataCategory.History)!.Groups));
        Assert.Equal((1L, 300L), (firefoxAnalysis.For(DataCategory.Cache)!.Items, firefoxAnalysis.For(DataCategory.Cache)!.ReclaimableBytes));
        Assert.Equal((2L, 1L), (firefoxAnalysis.For(DataCategory.Cookies)!.Items, firefoxAnalysis.For(DataCategory.Cookies)!.Groups));
        // The download visit is not browsing history.
        Assert.Equal((3L, 3L), (firefoxAnalysis.For(DataCategory.History)!.Items, firefoxAnalysis.For(DataCategory.History)!.Groups));

        var report = Service.Clean(analysis);
        Assert.All(report.Profiles.SelectMany(p => p.Categories), c => Assert.Equal(CleanupOutcome.Completed, c.Outcome));
        // Six categories complete but Count returns 2, so it counts profiles.
        Assert.Equal(2, report.Count(CleanupOutcome.Completed));
        // Each total adds both profiles: history 3+3 visits, cookies 3+2, cache 2+1 files.
        Assert.Equal((6L, 5L, 3L), (report.Removed(DataCategory.History), report.Removed(DataCategory.Cookies), report.Removed(DataCategory.Cache)));

        // Cache: the files go, the cache folders themselves stay.
        Assert.Empty(Directory.GetFiles(Path.Combine(_chrome, "Cache"), "*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(Path.Combine(_chrome, "Code Cache"), "*", SearchOption.AllDirectories));
        Assert.True(Directory.Exists(Path.Combine(_chrome, "Cache")));
        Assert.Empty(Directory.GetFiles(_firefoxCache, "*", SearchOption.AllDirectories));
        // Cookies: every cookie, and the website's own database folder, but not the extension's.
        Assert.Equal(0L, Count(Path.Combine(_chrome, "Network", "Cookies"), "SELECT COUNT(*) FROM cookies"));
        Assert.Equal(0L, Count(Path.Combine(_firefox, "cookies.sqlite"), "SELECT COUNT(*) FROM moz_cookies"));
        Assert.False(Directory.Exists(Path.Combine(_chrome, "IndexedDB", "https_mail.example.com_0.indexeddb.leveldb")));
        Assert.True(File.Exists(Path.Combine(_chrome, "IndexedDB", "chrome_extension_0.indexeddb.leveldb", "000003.log")));
        // History: the recent visits go; a page left with none goes; a page with an older visit stays with its count redone.
        string history = Path.Combine(_chrome, "History");
        // Visits 3, 4 and 6 are gone. Page 2 has no visits left and is removed. Page 3 keeps visit
        // 5, so its visit_count drops from 2 to 1. Page 1 is untouched.
        Assert.Equal("1,2,5", Ids(history, "SELECT id FROM visits ORDER BY id"));
        Assert.Equal("1:2,3:1", Ids(history, "SELECT id || ':' || visit_count FROM urls ORDER BY id"));
        // Firefox: the bookmarked page and the download stay; only the page with an older visit left is counted as keeping one.
        string places = Path.Combine(_firefox, "places.sqlite");
        // Visits 2, 3 and 6 are gone and download visit 4 stays. Only place 2 is removed: place 3
        // keeps its bookmark and place 5 keeps old visit 5.
        Assert.Equal("1,4,5", Ids(places, "SELECT id FROM moz_historyvisits ORDER BY id"));
        Assert.Equal("1,3,4,5", Ids(places, "SELECT id FROM moz_places ORDER BY id"));
        // Categories[2] is History, after Cache and Cookies. The 3 visits are 2, 3 and 6, the 1
        // page removed is place 2, and the page counted as keeping earlier visits is place 5.
        Assert.StartsWith("Removed 3 visits and 1 page from the history; 1 page you also visited before the range keep those earlier visits.", report.Profiles[1].Categories[2].Summary);
    }

    [Fact]
    public void A_running_browser_or_a_held_profile_lock_leaves_the_profile_untouched()
    {
        var profiles = Service.Detect().SelectMany(d => d.Profiles).ToList();
        // AllTime covers every visit, so any history left afterwards shows that a profile was not
        // touched.
        var selection = new CleanupSelection(profiles, DataCategory.Cache | DataCategory.History, HistoryRange.AllTime);

        // Chrome reported running at the check: skipped without a new look. Firefox's own lock is held.
        _processes.Running.Add("chrome");
        CleanupReport report;
        // Opening parent.lock with FileShare.None makes the Firefox profile look in use for the
        // whole block.
        using (new FileStream(Path.Combine(_firefox, "parent.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            var analysis = Service.Analyze(selection);
            Assert.All(analysis.Profiles, p => Assert.False(p.CanClean));
            Assert.Equal(["Google Chrome is open", "In use by Firefox"], analysis.Profiles.Select(p => p.Status));
            report = Service.Clean(analysis);
        }
        Assert.All(report.Profiles, p => Assert.Equal(CleanupOutcome.Skipped, p.Outcome));
        Assert.Contains("was running", report.Profiles[0].SkippedReason);

        // Closed at the check but opened again before the cleanup.
        _processes.Running.Clear();
        // Neither browser runs now and the lock has been released, so this analysis starts with
        // both profiles cleanable.
        var closedAnalysis = Service.Analyze(selection);
        // Marking Chrome running after Analyze checks that Clean looks at the processes again
        // instead of trusting the analysis.
        _processes.Running.Add("chrome");
        report = Service.Clean(closedAnalysis);
        Assert.Contains("opened again", report.Profiles[0].SkippedReason);
        Assert.Equal(CleanupOutcome.Completed, report.Profiles[1].Outcome);

        // Had either Clean reached Chrome, the AllTime range would have emptied visits. Six visits
        // and the cache files still present show both skips held.
        Assert.Equal(6L, Count(Path.Combine(_chrome, "History"), "SELECT COUNT(*) FROM visits"));
        Assert.True(File.Exists(Path.Combine(_chrome, "Cache", "Cache_Data", "f_000001")));
        Assert.Single(Directory.GetFiles(Path.Combine(_chrome, "Code Cache"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void A_database_locked_by_another_connection_or_in_an_unknown_format_is_not_changed()
    {
        var chrome = Service.Detect()[0].Profiles;
        // In Chrome's results, Categories[0] is Cookies and Categories[1] is History.
        var selection = new CleanupSelection(chrome, DataCategory.Cookies | DataCategory.History, HistoryRange.AllTime);
        // This analysis is taken before the lock, so it still marks History cleanable when Clean
        // later meets the locked file.
        var analysis = Service.Analyze(selection);

        string history = Path.Combine(_chrome, "History");
        using (var holder = Open(history))
        {
            // An exclusive transaction on a separate connection holds the database's lock until
            // ROLLBACK.
            Exec(holder, "BEGIN EXCLUSIVE");
            // A fresh analysis under the lock reports History InUse, while the older analysis is
            // cleaned below anyway.
            Assert.Equal(CategoryStatus.InUse, Service.Analyze(selection).Profiles[0].For(DataCategory.History)!.Status);

            var result = Service.Clean(analysis).Profiles[0];
            Assert.Equal(CleanupOutcome.Failed, result.Categories[1].Outcome);
            Assert.Contains("in use by the browser or another program", result.Categories[1].Summary);
            Assert.Equal(CleanupOutcome.Completed, result.Categories[0].Outcome);
            // With one category completed and one failed, the profile's outcome is
            // PartiallyCompleted.
            Assert.Equal(CleanupOutcome.PartiallyCompleted, result.Outcome);
            // The holder wrote nothing, so after the rollback a changed visit count could only
            // have come from Clean.
            Exec(holder, "ROLLBACK");
        }
        Assert.Equal(6L, Count(history, "SELECT COUNT(*) FROM visits"));

        // A newer format than the cleaner knows is left as it is.
        Sql(history, "UPDATE meta SET value = '99' WHERE key = 'last_compatible_version'");
        // last_compatible_version now reads 99, so History is reported Unsupported and Clean skips
        // it without deleting.
        analysis = Service.Analyze(selection);
        Assert.Equal(CategoryStatus.Unsupported, analysis.Profiles[0].For(DataCategory.History)!.Status);
        Assert.Equal(CleanupOutcome.Skipped, Service.Clean(analysis).Profiles[0].Categories[1].Outcome);
        Assert.Equal(6L, Count(history, "SELECT COUNT(*) FROM visits"));
    }

    [Fact]
    public void A_locked_plan_stops_analysis_and_cleanup_before_anything_is_read()
    {
        // This analysis is taken with the working service, so Clean below receives an analysis
        // that points at real files.
        var open = Service.Analyze(new CleanupSelection(Service.Detect()[0].Profiles, DataCategory.Cache, HistoryRange.AllTime));
        // LockedPlan.Access makes the service refuse BrowserCleanup. The roots no longer matter,
        // because nothing is expected to be read.
        Service = new BrowserCleanupService(new BrowserEnvironment(_temp.Path, _temp.Path), _processes, new QuietLog(), toolAccess: LockedPlan.Access);

        // Analyze gets the profiles detected earlier, since the locked service is never asked to
        // detect.
        Assert.Equal(ToolArea.BrowserCleanup, Assert.Throws<ToolsLockedException>(() => Service.Analyze(new CleanupSelection(open.Profiles.Select(p => p.Profile).ToList(), DataCategory.Cache, HistoryRange.AllTime))).Area);
        Assert.Equal(ToolArea.BrowserCleanup, Assert.Throws<ToolsLockedException>(() => Service.Clean(open)).Area);
        // The cache file is still present, which shows the refusal came before any deletion.
        Assert.True(File.Exists(Path.Combine(_chrome, "Cache", "Cache_Data", "f_000001")));
    }

    /// <summary>
    /// Both helpers turn a moment into the timestamp format each browser stores, so the seeded
    /// visits land before or inside the range.
    /// </summary>
    private static long Chromium(DateTimeOffset when) => BrowserTime.ToChromium(when);

    private static long Firefox(DateTimeOffset when) => BrowserTime.ToFirefox(when);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling is off so that disposing a connection closes the database file. A pooled
        // connection would keep the file open while the cleaner works on it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs each statement in order on one connection. Opening with the default mode creates the
    /// database file, and Directory.CreateDirectory creates its folder first.
    /// </summary>
    private static void Sql(string path, params string[] statements)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = Open(path);
        foreach (var sql in statements)
            Exec(connection, sql);
    }

    /// <summary>
    /// Parses the single value that a COUNT query returns. A query giving several rows would be
    /// joined with commas and fail to parse.
    /// </summary>
    private static long Count(string path, string sql) => long.Parse(Ids(path, sql));

    /// <summary>
    /// Reads the first column of each row in the query's order and joins the values with commas,
    /// for example "1,2,5" for the remaining visit ids.
    /// </summary>
    private static string Ids(string path, string sql)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
            values.Add(Convert.ToString(reader.GetValue(0))!);
        return string.Join(",", values);
    }

    /// <summary>
    /// Reports a browser as running, with one made-up process, only while its Id is in Running.
    /// RequestClose does nothing and returns 0.
    /// </summary>
    private sealed class FakeProcesses : IBrowserProcesses
    {
        public HashSet<string> Running { get; } = [];

        public BrowserRunState GetState(BrowserDefinition browser, IReadOnlyList<BrowserProfile> profiles) =>
            new(browser, Running.Contains(browser.Id), Running.Contains(browser.Id) ? [new BrowserProcess(100, 1)] : []);

        public int RequestClose(BrowserDefinition browser) => 0;
    }
}
