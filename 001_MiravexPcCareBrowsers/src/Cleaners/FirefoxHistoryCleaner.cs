/*
 * Reads and trims Firefox browsing history in the profile's places database, leaving bookmarks
 * alone. Analyze opens the database read-only and counts the visits in range, apart from
 * downloads. Clean opens it exclusively and checks the format. It then runs DeleteVisits in one
 * transaction, which stages row ids in temp tables on the connection. After that commit it runs
 * CleanFavicons, which reads the staged temp.pccare_doomed_places through the same connection, and
 * then it compacts the database. The space freed is measured across both the places and the
 * favicons files.
 */
using Microsoft.Data.Sqlite;
using Miravex.PcCare.Browsers.Sqlite;

namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>
/// Firefox keeps browsing history and bookmarks in the same places database. Only history visits,
/// and pages left with no visit and no bookmark, are removed.
/// </summary>
internal sealed class FirefoxHistoryCleaner : IDataCleaner
{
    /// <summary>
    /// Inclusive bounds on the database's user_version, which CheckFormat enforces.
    /// </summary>
    internal const int KnownVersion = 86;
    internal const int MinimumVersion = 60;
    /// <summary>Visit type of downloads, which aren't counted as browsing history.</summary>
    private const int DownloadVisit = 7;
    /// <summary>
    /// Visit types left out of a page's recomputed visit_count. The list is pasted into a SQL NOT
    /// IN (...) as text, so it must stay a comma-separated list of integers.
    /// </summary>
    private const string UncountedTypes = "0, 4, 7, 8, 9";

    public DataCategory Category => DataCategory.History;

    internal static string PlacesPath(BrowserProfile profile) =>
        Path.Combine(profile.DataDirectory, "places.sqlite");

    public CategoryAnalysis Analyze(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var path = PlacesPath(profile);
        try
        {
            using var db = BrowserDatabase.OpenReadOnly(path);
            // Returns the format label that HistoryAnalysis.Build receives. An unsupported format
            // throws instead.
            var format = CheckFormat(db);
            using var command = db.CreateCommand();
            command.CommandText = $"""
                SELECT COUNT(*), COUNT(DISTINCT place_id), MIN(visit_date), MAX(visit_date)
                FROM moz_historyvisits
                WHERE visit_type <> {DownloadVisit}{(range.IsAllTime ? "" : " AND visit_date >= @start")}
                """;
            // @start is bound even for an all-time range, where the query doesn't use it. It falls
            // back to 0 when the range has no Firefox start.
            command.Parameters.AddWithValue("@start", range.FirefoxStart ?? 0);
            using var reader = command.ExecuteReader();
            // An aggregate query with no GROUP BY yields exactly one row, so Read isn't checked.
            // With no matching visits the counts are 0 and MIN/MAX are NULL, which is why the
            // IsDBNull checks pass null times on.
            reader.Read();
            return HistoryAnalysis.Build(
                Category,
                reader.GetInt64(0),
                reader.GetInt64(1),
                BrowserTime.TryFrom(reader.IsDBNull(2) ? null : reader.GetInt64(2), BrowserEngine.Firefox),
                BrowserTime.TryFrom(reader.IsDBNull(3) ? null : reader.GetInt64(3), BrowserEngine.Firefox),
                format);
        }
        catch (BrowserDatabaseException e) when (e.Problem == DatabaseProblem.Missing)
        {
            // A missing places file means no history has been saved, so it is reported as Empty
            // rather than unusable.
            return new CategoryAnalysis
            {
                Category = Category,
                Status = CategoryStatus.Empty,
                Summary = "No browsing history saved",
            };
        }
        catch (BrowserDatabaseException e)
        {
            return CookieCleaner.Unusable(Category, e, "history");
        }
        catch (SqliteException e)
        {
            // Raw SQLite errors are classified against the places path before being reported.
            return CookieCleaner.Unusable(Category, BrowserDatabase.Classify(e, path), "history");
        }
    }

    public CategoryResult Clean(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var path = PlacesPath(profile);
        if (!File.Exists(path)) return new CategoryResult
        {
            Category = Category,
            Outcome = CleanupOutcome.Completed,
            Summary = "There was no browsing history to remove.",
        };
        var favicons = Path.Combine(profile.DataDirectory, "favicons.sqlite");
        // Both files are summed because CleanFavicons also changes favicons.sqlite. For example,
        // 10 MB + 2 MB before and 8 MB + 2 MB after gives 2 MB saved.
        var sizeBefore = BrowserDatabase.FileSize(path) + BrowserDatabase.FileSize(favicons);
        var notes = new List<string>();
        long visits, pagesRemoved, pagesKept;
        try
        {
            using var db = BrowserDatabase.OpenExclusive(path);
            // The format is checked again under the exclusive connection rather than relying on an
            // earlier Analyze call.
            CheckFormat(db);
            // The schema is read once so DeleteVisits only touches tables and columns that exist.
            var schema = BrowserDatabase.Schema(db, "main");
            using (var tx = db.BeginTransaction())
            {
                (visits, pagesRemoved, pagesKept) = DeleteVisits(db, tx, schema, range);
                if (visits == 0)
                {
                    // Rolling back discards the temp-table setup. Returning here skips the favicon
                    // cleanup and compaction, so the files stay untouched.
                    tx.Rollback();
                    return new CategoryResult
                    {
                        Category = Category,
                        Outcome = CleanupOutcome.Completed,
                        Summary = "There was no browsing history in the chosen range.",
                    };
                }
                // History is committed before the favicons run in their own transaction, so a
                // favicon failure only adds a note and doesn't undo the removal.
                tx.Commit();
            }
            CleanFavicons(db, favicons, notes);
            // A failed compaction only costs the space saving; the deleted history stays deleted.
            try { BrowserDatabase.Compact(db); }
            catch (SqliteException) { notes.Add("The history was removed, but the database couldn't be compacted, so its file didn't shrink."); }
        }
        catch (Exception e) when (e is BrowserDatabaseException or SqliteException)
        {
            // The exception filter admits only two types, so anything that isn't a
            // BrowserDatabaseException is a SqliteException, classified against the places path.
            var problem = e as BrowserDatabaseException ?? BrowserDatabase.Classify((SqliteException)e, path);
            // An unsupported format is reported as Skipped with its own message. Every other
            // problem is reported as Failed.
            return new CategoryResult
            {
                Category = Category,
                Outcome = problem.Problem == DatabaseProblem.Unsupported ? CleanupOutcome.Skipped : CleanupOutcome.Failed,
                Summary = problem.Problem == DatabaseProblem.Unsupported ? problem.Message
                    : "Nothing was removed. The history database couldn't be changed: " + problem.Message,
            };
        }
        // Clamped at 0 because the files can end up larger than before.
        var saved = Math.Max(0, sizeBefore - BrowserDatabase.FileSize(path) - BrowserDatabase.FileSize(favicons));
        return HistoryAnalysis.Result(Category, visits, pagesRemoved, pagesKept, saved, notes);
    }

    /// <summary>Versions outside the known range, or without the columns this cleaner uses, are refused
    /// rather than guessed.</summary>
    internal static string CheckFormat(SqliteConnection db)
    {
        var version = (int)BrowserDatabase.Long(db, "PRAGMA user_version", null);
        var schema = BrowserDatabase.Schema(db, "main");
        var supported = BrowserDatabase.Has(schema, "moz_places", ["id", "url", "visit_count", "last_visit_date", "foreign_count"])
            && BrowserDatabase.Has(schema, "moz_historyvisits", ["id", "place_id", "visit_date", "visit_type"])
            && version is >= MinimumVersion and <= KnownVersion;
        // Yields a label such as "places v86". The same label goes into the unsupported error.
        return supported ? $"places v{version}" : throw CookieCleaner.Unsupported($"places v{version}");
    }

    /// <summary>Removes the visits, every place left with no visit and no bookmark, and the per-URL data
    /// Firefox keeps about those places in other tables.</summary>
    private static (long Visits, long PagesRemoved, long PagesKept) DeleteVisits(
        SqliteConnection db, SqliteTransaction tx, Dictionary<string, HashSet<string>> schema, ResolvedRange range)
    {
        var start = range.FirefoxStart ?? 0;
        // One start is bound in three scales for columns kept in different units. For example,
        // 5_000_000_000 gives @startMs 5_000_000 and @startS 5_000, with integer division
        // truncating.
        var parameters = new (string, object)[] { ("@start", start), ("@startMs", start / 1_000), ("@startS", start / 1_000_000) };
        void Run(string sql) => BrowserDatabase.Execute(db, sql, tx, parameters);
        bool Has(string table, string[] columns) => BrowserDatabase.Has(schema, table, columns);
        // Temp tables belong to the connection, so leftovers from an earlier run on it are dropped
        // first.
        foreach (var table in new[] { "pccare_visits", "pccare_places", "pccare_doomed_places", "pccare_origins" })
            Run("DROP TABLE IF EXISTS temp." + table);
        Run("CREATE TEMP TABLE pccare_visits (id INTEGER PRIMARY KEY, place_id INTEGER)");
        // This snapshot of the visits to remove is the key for every later deletion.
        Run($"INSERT INTO temp.pccare_visits SELECT id, place_id FROM moz_historyvisits WHERE visit_type <> {DownloadVisit}"
            + (range.IsAllTime ? "" : " AND visit_date >= @start"));
        var visits = BrowserDatabase.Long(db, "SELECT COUNT(*) FROM temp.pccare_visits", tx);
        // Returning here means pccare_doomed_places is never created. Clean rolls back and returns
        // before CleanFavicons would read it.
        if (visits == 0) return (0, 0, 0);

        // Every page touched by a removed visit is kept here for the later recount and frecency
        // flags.
        Run("CREATE TEMP TABLE pccare_places AS SELECT DISTINCT place_id AS id FROM temp.pccare_visits");
        if (Has("moz_historyvisits_extra", ["visit_id"]))
            Run("DELETE FROM moz_historyvisits_extra WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
        Run("DELETE FROM moz_historyvisits WHERE id IN (SELECT id FROM temp.pccare_visits)");
        // A surviving visit that named a removed one as its source is left with no source.
        if (Has("moz_historyvisits", ["from_visit"]))
            Run("UPDATE moz_historyvisits SET from_visit = 0 WHERE from_visit IN (SELECT id FROM temp.pccare_visits)");

        // A page is removed only if it was touched, has no visit left and has foreign_count 0. Its
        // url and origin_id are copied out because the moz_places row is deleted before the origin
        // and favicon cleanups need them.
        Run("CREATE TEMP TABLE pccare_doomed_places AS SELECT p.id AS id, p.url AS url"
            + (Has("moz_places", ["origin_id"]) ? ", p.origin_id AS origin_id" : ", NULL AS origin_id")
            + " FROM moz_places p WHERE p.id IN (SELECT id FROM temp.pccare_places) AND p.foreign_count = 0"
            + " AND NOT EXISTS (SELECT 1 FROM moz_historyvisits v WHERE v.place_id = p.id)");
        if (Has("moz_places_metadata", ["place_id", "created_at"]))
        {
            // Metadata goes if it belongs to or points at a removed page, or was created in range.
            // For an all-time range, "OR 1 = 1" empties the table.
            Run("DELETE FROM moz_places_metadata WHERE place_id IN (SELECT id FROM temp.pccare_doomed_places)"
                + (Has("moz_places_metadata", ["referrer_place_id"]) ? " OR referrer_place_id IN (SELECT id FROM temp.pccare_doomed_places)" : "")
                + (range.IsAllTime ? " OR 1 = 1" : " OR created_at >= @startMs"));
            if (Has("moz_places_metadata_search_queries", ["id"]) && Has("moz_places_metadata", ["search_query_id"]))
                Run("DELETE FROM moz_places_metadata_search_queries WHERE id NOT IN"
                    + " (SELECT search_query_id FROM moz_places_metadata WHERE search_query_id IS NOT NULL)");
        }
        if (Has("moz_newtab_shortcuts_interaction", ["place_id", "timestamp_s"]))
            Run("DELETE FROM moz_newtab_shortcuts_interaction WHERE place_id IN (SELECT id FROM temp.pccare_doomed_places)"
                + (range.IsAllTime ? " OR 1 = 1" : " OR timestamp_s >= @startS"));
        if (Has("moz_inputhistory", ["place_id"]))
            Run("DELETE FROM moz_inputhistory WHERE place_id IN (SELECT id FROM temp.pccare_doomed_places)");
        if (Has("moz_annos", ["place_id"]))
            Run("DELETE FROM moz_annos WHERE place_id IN (SELECT id FROM temp.pccare_doomed_places)");
        if (Has("moz_places_extra", ["place_id"]))
            Run("DELETE FROM moz_places_extra WHERE place_id IN (SELECT id FROM temp.pccare_doomed_places)");
        // The number of deleted moz_places rows is what gets reported as pages removed.
        var doomed = BrowserDatabase.ExecuteCount(db, "DELETE FROM moz_places WHERE id IN (SELECT id FROM temp.pccare_doomed_places)", tx);

        // Each origin is shared by every URL on one host: only drop one that no remaining URL uses.
        if (Has("moz_origins", ["id"]) && Has("moz_places", ["origin_id"]))
            Run("DELETE FROM moz_origins WHERE id IN (SELECT origin_id FROM temp.pccare_doomed_places WHERE origin_id IS NOT NULL)"
                + " AND id NOT IN (SELECT origin_id FROM moz_places WHERE origin_id IS NOT NULL)");
        // Frecency is left to Firefox to recalculate, flagged where the schema has the columns for it.
        var recalc = (Has("moz_places", ["recalc_frecency"]) ? ", recalc_frecency = 1" : "")
            + (Has("moz_places", ["recalc_alt_frecency"]) ? ", recalc_alt_frecency = 1" : "");
        // Only surviving touched pages still match, since removed ones are gone. For example, a
        // page with 5 visits, 3 of them removed and 1 of the other 2 of type 8, gets visit_count
        // 1. A bookmarked page left with no visits gets 0 and a NULL last_visit_date.
        BrowserDatabase.Execute(
            db,
            "UPDATE moz_places SET visit_count = (SELECT COUNT(*) FROM moz_historyvisits v WHERE v.place_id = moz_places.id"
            + $" AND v.visit_type NOT IN ({UncountedTypes})), last_visit_date = (SELECT MAX(v.visit_date) FROM moz_historyvisits v WHERE v.place_id = moz_places.id){recalc}"
            + " WHERE id IN (SELECT id FROM temp.pccare_places)",
            tx, parameters);
        // The origins of touched pages are flagged for Firefox to recompute.
        if (Has("moz_origins", ["recalc_frecency"]) && Has("moz_places", ["origin_id"]))
            Run("UPDATE moz_origins SET recalc_frecency = 1"
                + " WHERE id IN (SELECT origin_id FROM moz_places WHERE id IN (SELECT id FROM temp.pccare_places))");
        // Pages kept are touched pages that still have a visit. A bookmarked page with no visits
        // left counts as neither removed nor kept.
        var places = BrowserDatabase.Long(db, "SELECT COUNT(*) FROM temp.pccare_places p"
            + " WHERE EXISTS (SELECT 1 FROM moz_historyvisits v WHERE v.place_id = p.id)", tx);
        return (visits, doomed, places);
    }

    /// <summary>Favicons live in a separate database: removes the icon entries of the removed pages,
    /// and the non-root icons no page uses any more.</summary>
    private static void CleanFavicons(SqliteConnection db, string path, List<string> notes)
    {
        // With no favicons file there is nothing to clean, and no note is added.
        if (!File.Exists(path)) return;
        var attached = false;
        try
        {
            // Attaching to the same connection keeps temp.pccare_doomed_places visible. The flag
            // makes the finally block detach only after a successful attach.
            BrowserDatabase.Execute(db, "ATTACH DATABASE @path AS aux", null, ("@path", path));
            attached = true;
            var schema = BrowserDatabase.Schema(db, "aux");
            if (!BrowserDatabase.Has(schema, "moz_pages_w_icons", ["id", "page_url"])
                || !BrowserDatabase.Has(schema, "moz_icons_to_pages", ["page_id", "icon_id"])
                || !BrowserDatabase.Has(schema, "moz_icons", ["id", "root"]))
            {
                notes.Add("Firefox's saved icons use a format PC Care doesn't know, so they were left unchanged.");
                // Returning here still runs the finally block, so the database is detached.
                return;
            }
            // If anything throws before Commit, disposing the transaction rolls back the partial
            // favicon changes.
            using var tx = db.BeginTransaction();
            BrowserDatabase.Execute(db, "DROP TABLE IF EXISTS temp.pccare_icon_pages", tx);
            // Icon pages are matched by the URLs of the removed pages.
            BrowserDatabase.Execute(db, "CREATE TEMP TABLE pccare_icon_pages AS SELECT id FROM aux.moz_pages_w_icons"
                + " WHERE page_url IN (SELECT url FROM temp.pccare_doomed_places)", tx);
            BrowserDatabase.Execute(db, "DROP TABLE IF EXISTS temp.pccare_icon_ids", tx);
            // The icon ids are captured before the link rows are deleted, because afterwards
            // nothing records which icons those pages used.
            BrowserDatabase.Execute(db, "CREATE TEMP TABLE pccare_icon_ids AS SELECT DISTINCT icon_id FROM aux.moz_icons_to_pages"
                + " WHERE page_id IN (SELECT id FROM temp.pccare_icon_pages)", tx);
            BrowserDatabase.Execute(db, "DELETE FROM aux.moz_icons_to_pages WHERE page_id IN (SELECT id FROM temp.pccare_icon_pages)", tx);
            BrowserDatabase.Execute(db, "DELETE FROM aux.moz_pages_w_icons WHERE id IN (SELECT id FROM temp.pccare_icon_pages)", tx);
            // Only non-root icons that a removed page used and that no remaining page links to are
            // deleted. An icon shared with a surviving page stays.
            BrowserDatabase.Execute(db, "DELETE FROM aux.moz_icons WHERE root = 0"
                + " AND id IN (SELECT icon_id FROM temp.pccare_icon_ids)"
                + " AND id NOT IN (SELECT icon_id FROM aux.moz_icons_to_pages)", tx);
            tx.Commit();
        }
        catch (SqliteException)
        {
            notes.Add("Firefox's saved icons for the removed pages couldn't be updated (the file may be in use);"
                + " they were left as they were.");
        }
        finally
        {
            // A failed detach is ignored so that it can't hide the outcome of the cleanup.
            if (attached) try { BrowserDatabase.Execute(db, "DETACH DATABASE aux", null); }
            catch (SqliteException) { }
        }
    }
}
