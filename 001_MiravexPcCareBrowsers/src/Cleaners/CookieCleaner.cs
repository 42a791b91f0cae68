/*
 * Counts and deletes a browser profile's cookies and, for Chromium profiles, the per-website
 * IndexedDB folders. Analyze opens the cookie database read-only, validates it through
 * CheckFormat, counts rows and distinct hosts, and measures the site folders. Clean opens the
 * database exclusively, deletes its rows in one transaction, compacts it, and then empties each
 * site folder. Both methods locate the data through CookieDatabase and SiteDataFolders, so they
 * report and remove the same things. Database errors become a status or outcome rather than
 * escaping: Analyze maps them through Unusable, and Clean returns Skipped for an unfamiliar format
 * and Failed for anything else.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

using Miravex.PcCare.Browsers.Sqlite;
using Miravex.PcCare.Core.Formatting;

namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>
/// Website cookies (session tokens and identifiers) and each site's own database. In Chromium this
/// is one SQLite table plus a per-site folder under 'IndexedDB'; in Firefox it is the 'moz_cookies'
/// table. Its removal can sign the user out of a site. The native field names ('host_key',
/// 'creation_utc', or the Firefox schema) are deliberately not part of the user-facing language.
/// </summary>
internal sealed partial class CookieCleaner : IDataCleaner
{
    /// <summary>The Chromium cookie schema version this build was written against.</summary>
    internal const int ChromiumKnownVersion = 24;
    /// <summary>The oldest Chromium cookie schema understood here.</summary>
    internal const int ChromiumMinimumVersion = 12;
    /// <summary>The Firefox cookie schema version this build was written against.</summary>
    internal const int FirefoxKnownVersion = 17;
    /// <summary>The oldest Firefox cookie schema understood here.</summary>
    internal const int FirefoxMinimumVersion = 9;

    public DataCategory Category => DataCategory.Cookies;

    /// <summary>The profile's cookie database (Chromium: 'Network\Cookies', Firefox: 'cookies.sqlite').</summary>
    internal static string CookieDatabase(BrowserProfile profile) =>
        profile.Browser.Engine == BrowserEngine.Firefox
            ? Path.Combine(profile.DataDirectory, "cookies.sqlite")
            : ChromiumCookieDatabase(profile);

    /// <summary>Current Chromium keeps cookies under 'Network'; older versions used a root-level file.</summary>
    private static string ChromiumCookieDatabase(BrowserProfile profile)
    {
        // The 'Network' file is preferred whenever it exists. Otherwise the root-level path is
        // returned even if that file is absent too, in which case Clean's File.Exists check skips
        // the database step.
        string current = Path.Combine(profile.DataDirectory, "Network", "Cookies");
        return File.Exists(current)
            ? current
            : Path.Combine(profile.DataDirectory, "Cookies");
    }

    /// <summary>
    /// A website's own database folder under 'IndexedDB': its scheme, its host separated by
    /// underscores, and its port, for example 'https_mail.example.com_0.indexeddb.leveldb'. Browser
    /// system databases ('chrome_extension_0.indexeddb.leveldb', 'devtools_frontend_0.indexeddb.leveldb')
    /// don't start with 'http' and are not website data.
    /// </summary>
    [GeneratedRegex(@"^https?_.+_\d+\.indexeddb\.(leveldb|blob)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WebsiteIndexedDbFolder();

    /// <summary>The site-data folders that are actually keyed by a website.</summary>
    internal static IReadOnlyList<string> SiteDataFolders(BrowserProfile profile)
    {
        // Only Chromium site folders are handled, so Firefox and any other engine get an empty
        // list and the folder parts of Analyze and Clean do nothing.
        if (profile.Browser.Engine != BrowserEngine.Chromium)
            return [];

        string indexedDb = Path.Combine(profile.DataDirectory, "IndexedDB");
        try
        {
            // Only direct subfolders whose names match the website pattern are kept. ToList forces
            // the enumeration inside the try, so an I/O error raised while listing is caught here
            // too.
            return Directory.Exists(indexedDb)
                ? Directory.EnumerateDirectories(indexedDb)
                    .Where(d => WebsiteIndexedDbFolder().IsMatch(Path.GetFileName(d))).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable IndexedDB folder counts as no site data rather than failing the whole
            // category.
            return [];
        }
    }

    public CategoryAnalysis Analyze(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        string path = CookieDatabase(profile);
        var folders = SiteDataFolders(profile);
        // The folders are measured before the database is opened, so their size is also available
        // on the missing-database path below.
        var folderMeasurement = FolderRemoval.Measure(folders);
        int siteCount = folders.Count;

        try
        {
            using SqliteConnection db = BrowserDatabase.OpenReadOnly(path);
            // CheckFormat throws before any query runs if the schema is unfamiliar. The table and
            // host names it returns are fixed literals, which is why they can be interpolated into
            // the SQL.
            var (table, host, version) = CheckFormat(profile, db);

            long cookies = BrowserDatabase.Long(db, $"SELECT COUNT(*) FROM {table}");
            // Groups counts distinct hosts. For example, 3 cookies for a.com and 2 for b.com give
            // "5 cookies from 2 sites".
            long sites = BrowserDatabase.Long(db, $"SELECT COUNT(DISTINCT {host}) FROM {table}");

            // The result is Empty only when there are no cookies and no site folders. Site folders
            // alone still make the category Ready.
            if (cookies == 0 && siteCount == 0)
                return new() { Category = Category, Status = CategoryStatus.Empty, Summary = "No cookies saved", FormatVersion = version };

            string summary = Format.Count(cookies, "cookie") + " from " + Format.Count(sites, "site");
            if (siteCount > 0)
                summary += ", and site databases for " + Format.Count(siteCount, "website") + " (" + Format.Bytes(folderMeasurement.Bytes) + ")";
            // ReclaimableBytes stays null without site folders, because the space freed by
            // deleting cookie rows isn't estimated here. Clean measures it after compaction
            // instead.
            return new CategoryAnalysis
            {
                Category = Category,
                Status = CategoryStatus.Ready,
                Items = cookies,
                Groups = sites,
                ReclaimableBytes = siteCount > 0 ? folderMeasurement.Bytes : null,
                Summary = summary,
                FormatVersion = version,
            };
        }
        catch (BrowserDatabaseException ex) when (ex.Problem == DatabaseProblem.Missing)
        {
            // A missing cookie database is not an error. The category is still Ready if site
            // folders exist.
            return siteCount > 0
                ? new()
                {
                    Category = Category,
                    Status = CategoryStatus.Ready,
                    ReclaimableBytes = folderMeasurement.Bytes,
                    Summary = "No cookies; site databases for " + Format.Count(siteCount, "website") + " (" + Format.Bytes(folderMeasurement.Bytes) + ")",
                }
                : new() { Category = Category, Status = CategoryStatus.Empty, Summary = "No cookies saved" };
        }
        catch (BrowserDatabaseException ex)
        {
            return Unusable(Category, ex, "cookies");
        }
        catch (SqliteException ex)
        {
            // Raw SQLite errors are first classified against the file path so they map to the same
            // statuses as BrowserDatabaseException problems.
            return Unusable(Category, BrowserDatabase.Classify(ex, path), "cookies");
        }
    }

    public CategoryResult Clean(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        string path = CookieDatabase(profile);
        long recovered = 0;
        long cookies = 0;
        var notes = new List<string>();

        // Without a database file the cookie step is skipped, cookies stays 0, and only the site
        // folders are cleaned.
        if (File.Exists(path))
        {
            try
            {
                // The size is taken before opening so that the difference after compaction gives
                // the space recovered.
                long before = BrowserDatabase.FileSize(path);
                using SqliteConnection db = BrowserDatabase.OpenExclusive(path);
                // The format is checked on the exclusive connection, so an unsupported schema
                // throws before anything is deleted.
                string table = CheckFormat(profile, db).Table;

                using (var transaction = db.BeginTransaction())
                {
                    // Every row is deleted inside one transaction. If the DELETE throws before
                    // Commit, disposing the transaction rolls it back and no cookies are removed.
                    cookies = BrowserDatabase.ExecuteCount(db, "DELETE FROM " + table, transaction);
                    transaction.Commit();
                }
                // A compaction failure doesn't undo the committed deletion. It only adds a note,
                // and the recovered size is whatever the file actually shrank.
                try { BrowserDatabase.Compact(db); }
                catch (SqliteException) { notes.Add("The cookies were removed, but the database couldn't be compacted, so its file didn't shrink."); }

                // The difference is clamped at zero. For example, 512 KB before and 520 KB after
                // records 0 rather than a negative number.
                recovered += Math.Max(0, before - BrowserDatabase.FileSize(path));
            }
            catch (Exception ex) when (ex is BrowserDatabaseException or SqliteException)
            {
                // Both exception kinds are normalized to a BrowserDatabaseException so the problem
                // decides the outcome.
                var failure = ex as BrowserDatabaseException ?? BrowserDatabase.Classify((SqliteException)ex, path);
                // Returning here means the site folders are left untouched whenever the database
                // step fails.
                return new()
                {
                    Category = Category,
                    Outcome = failure.Problem == DatabaseProblem.Unsupported ? CleanupOutcome.Skipped : CleanupOutcome.Failed,
                    Summary = failure.Problem == DatabaseProblem.Unsupported
                        ? failure.Message
                        : "Nothing was removed. The cookies database couldn't be changed: " + failure.Message,
                };
            }
        }

        // Outcomes are folded together with Add, starting from Empty, so the totals cover all
        // folders.
        var siteFolders = RemovalOutcome.Empty;
        var folders = SiteDataFolders(profile);
        foreach (var folder in folders)
            siteFolders = siteFolders.Add(FolderRemoval.RemoveContents(folder, flushDatabases: true, cancellationToken));

        recovered += siteFolders.BytesRemoved;
        // The cookie count from the DELETE drives the wording, so an existing but empty database
        // reads "There were no cookies to remove".
        string summary = cookies > 0 ? "Removed " + Format.Count(cookies, "cookie") : "There were no cookies to remove";
        if (folders.Count > 0)
            summary += ", and " + Format.Count(siteFolders.FilesRemoved, "site database file") + " (" + Format.Bytes(siteFolders.BytesRemoved) + ") for " + Format.Count(folders.Count, "website");
        // Files that couldn't be removed are reported in a note rather than causing a failure.
        if (siteFolders.FilesKept > 0)
            notes.Add(Format.Count(siteFolders.FilesKept, "site database file") + " (" + Format.Bytes(siteFolders.BytesKept) + ") couldn't be removed and were kept.");

        // Only kept site files make the outcome PartiallyCompleted. A failed compaction still
        // reports Completed.
        return new()
        {
            Category = Category,
            Outcome = siteFolders.FilesKept == 0 ? CleanupOutcome.Completed : CleanupOutcome.PartiallyCompleted,
            ItemsRemoved = cookies,
            BytesRecovered = recovered,
            Summary = summary + ".",
            Notes = notes,
        };
    }

    /// <summary>
    /// Returns the cookie table, its host column and a version label, or throws Unsupported when
    /// the expected columns or version range are absent.
    /// </summary>
    private static (string Table, string Host, string Version) CheckFormat(BrowserProfile profile, SqliteConnection db)
    {
        var schema = BrowserDatabase.Schema(db);
        if (profile.Browser.Engine == BrowserEngine.Firefox)
        {
            int version = (int)BrowserDatabase.Long(db, "PRAGMA user_version");
            if (!BrowserDatabase.Has(schema, "moz_cookies", "host", "name") ||
                version is < FirefoxMinimumVersion or > FirefoxKnownVersion)
                throw Unsupported($"cookies v{version}");
            return ("moz_cookies", "host", $"cookies v{version}");
        }

        // Chromium's versions come from the meta table. NumberStyles.None rejects signs and
        // spaces, and unparseable or missing values become -1, which fails the checks below.
        int schemaVersion = int.TryParse(BrowserDatabase.Meta(db, "version"), NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : -1;
        int compatible = int.TryParse(BrowserDatabase.Meta(db, "last_compatible_version"), NumberStyles.None, CultureInfo.InvariantCulture, out int c) ? c : -1;
        // A newer schema is accepted while its last compatible version is at most 24. For example,
        // version 26 with last_compatible_version 24 passes, but version 30 with 25 fails, as does
        // any version below 12.
        if (!BrowserDatabase.Has(schema, "cookies", "host_key", "name", "creation_utc") ||
            schemaVersion < ChromiumMinimumVersion || compatible < 0 || compatible > ChromiumKnownVersion)
            throw Unsupported($"Cookies v{schemaVersion}");
        return ("cookies", "host_key", $"Cookies v{schemaVersion}");
    }

    internal static BrowserDatabaseException Unsupported(string version) => new(
        DatabaseProblem.Unsupported,
        "This browser version stores this data in a newer or unfamiliar format (" + version + "), so PC Care left it unchanged. An update to PC Care may add support.");

    /// <summary>
    /// InUse and Unsupported get their own statuses, and every other problem, including
    /// AccessDenied, becomes Unavailable. AccessDenied still gets its own summary wording.
    /// </summary>
    internal static CategoryAnalysis Unusable(DataCategory category, BrowserDatabaseException ex, string what) => new()
    {
        Category = category,
        Status = ex.Problem switch
        {
            DatabaseProblem.InUse => CategoryStatus.InUse,
            DatabaseProblem.Unsupported => CategoryStatus.Unsupported,
            _ => CategoryStatus.Unavailable,
        },
        Summary = ex.Problem switch
        {
            DatabaseProblem.InUse => "The " + what + " are in use by the browser or another program",
            DatabaseProblem.Unsupported => ex.Message,
            DatabaseProblem.AccessDenied => "Windows didn't allow PC Care to read the " + what,
            _ => "The " + what + " couldn't be read: " + ex.Message,
        },
    };
}
