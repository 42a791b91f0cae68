namespace Miravex.PcCare.Browsers.Cleaners;

using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Miravex.PcCare.Browsers.Sqlite;
using Miravex.PcCare.Core.Formatting;

/// <summary>
/// Removes browsing history from a Chromium profile. Chromium's visit records live in several linked
/// tables in the History database, so this works with SQL rather than touching individual records: it
/// picks the visits in the chosen range, removes the companion records for those visits, deletes only the
/// history pages left without any visit (SQLite's foreign keys don't cascade, so the dependent rows must be
/// removed first), recomputes the page counters, and compacts the file. The saved icons and most visited
/// entries that belong to the removed pages are taken out afterwards, and the browser's cache of
/// visited links is deleted.
/// </summary>
internal sealed class ChromiumHistoryCleaner : IDataCleaner
{
    /// <summary>The format this cleaner was written against (the History <c>version</c> meta value).</summary>
    internal const int KnownVersion = 70;

    /// <summary>The oldest format this cleaner accepts: the tables and columns it uses exist back to here.</summary>
    internal const int MinimumVersion = 42;

    /// <summary>The newest compatible format the icons database is accepted in.</summary>
    private const int FaviconsKnownVersion = 9;

    /// <summary>The newest compatible format the most visited pages database is accepted in.</summary>
    private const int TopSitesKnownVersion = 5;

    /// <summary>transition = subtype bits (high) | core type bits (low); 1 is "the person typed the address".</summary>
    private const int TypedTransition = 1;

    public DataCategory Category => DataCategory.History;

    /// <summary>Where the browsing-history database sits in a profile.</summary>
    internal static string HistoryPath(BrowserProfile profile) =>
        Path.Combine(profile.DataDirectory, "History");

    public CategoryAnalysis Analyze(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var path = HistoryPath(profile);
        try
        {
            using var db = BrowserDatabase.OpenReadOnly(path);
            var version = CheckFormat(db);
            using var command = db.CreateCommand();
            command.CommandText = "SELECT COUNT(*), COUNT(DISTINCT url), MIN(visit_time), MAX(visit_time) FROM visits" +
                (range.IsAllTime ? "" : " WHERE visit_time >= @start");
            // The parameter is always bound. When the range is all time, the SQL never references
            // it, and GetValueOrDefault gives 0.
            command.Parameters.AddWithValue("@start", range.ChromiumStart.GetValueOrDefault());
            using var reader = command.ExecuteReader();
            reader.Read();
            return HistoryAnalysis.Build(Category, reader.GetInt64(0), reader.GetInt64(1),
                BrowserTime.TryFrom(reader.IsDBNull(2) ? null : reader.GetInt64(2), BrowserEngine.Chromium),
                BrowserTime.TryFrom(reader.IsDBNull(3) ? null : reader.GetInt64(3), BrowserEngine.Chromium), version);
        }
        catch (BrowserDatabaseException e) when (e.Problem == DatabaseProblem.Missing)
        {
            // A missing database is reported as empty, not as a failure.
            return new CategoryAnalysis
            {
                Category = Category, Status = CategoryStatus.Empty, Summary = "No browsing history saved",
            };
        }
        catch (BrowserDatabaseException e)
        {
            return CookieCleaner.Unusable(Category, e, "history");
        }
        catch (SqliteException e)
        {
            return CookieCleaner.Unusable(Category, BrowserDatabase.Classify(e, path), "history");
        }
    }

    public CategoryResult Clean(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken)
    {
        var path = HistoryPath(profile);
        if (!File.Exists(path))
        {
            // With no History file there is nothing to open, and the step counts as completed.
            return new CategoryResult
                { Category = Category, Outcome = CleanupOutcome.Completed, Summary = "There was no browsing history to remove." };
        }

        var auxPaths = new[]
        {
            Path.Combine(profile.DataDirectory, "Favicons"),
            Path.Combine(profile.DataDirectory, "Top Sites"),
        };
        // The companion files are included, so the recovered figure covers all three files.
        var sizeBefore = BrowserDatabase.FileSize(path) + auxPaths.Sum(BrowserDatabase.FileSize);
        var notes = new List<string>();
        long visits;
        long pagesRemoved;
        long pagesKept;
        try
        {
            // The exclusive open comes first, and the format is checked before anything is
            // written, so a refused file is never changed.
            using var db = BrowserDatabase.OpenExclusive(path);
            CheckFormat(db);
            var schema = BrowserDatabase.Schema(db);
            using (var tx = db.BeginTransaction())
            {
                (visits, pagesRemoved, pagesKept) = DeleteVisits(db, tx, schema, range);
                // Nothing matched the range, so the transaction is rolled back and the database is
                // left exactly as it was, with no compaction and no companion files touched.
                if (visits == 0)
                {
                    tx.Rollback();
                    return new CategoryResult
                        { Category = Category, Outcome = CleanupOutcome.Completed, Summary = "There was no browsing history in the chosen range." };
                }

                tx.Commit();
            }

            // Companions are keyed by page URL on the Favicons side; everything to do with a page that's
            // still visited elsewhere, or was still bookmarked, is kept.
            CleanAuxiliary(db, auxPaths[0], "icons", FaviconsKnownVersion, range, BookmarkedUrls(profile), notes, CleanFavicons);
            // Shortcuts have no keep list: every shortcut for a deleted page is removed,
            // bookmarked or not.
            CleanAuxiliary(db, auxPaths[1], "New Tab page shortcuts", TopSitesKnownVersion, range, null, notes, CleanTopSites);
            DeleteVisitedLinksCache(profile, notes);

            // A failed compaction leaves the history removed; only the file keeps its size.
            try
            {
                // Compaction runs last, after the companion files are detached, so it works on the
                // history file alone.
                BrowserDatabase.Compact(db);
            }
            catch (SqliteException)
            {
                notes.Add("The history was removed, but the database couldn't be compacted, so its file didn't shrink.");
            }
        }
        catch (Exception e) when (e is BrowserDatabaseException or SqliteException)
        {
            // The cast can't fail, because the filter admits only these two exception types.
            var why = e as BrowserDatabaseException ?? BrowserDatabase.Classify((SqliteException)e, path);
            return new CategoryResult
            {
                Category = Category,
                Outcome = why.Problem == DatabaseProblem.Unsupported ? CleanupOutcome.Skipped : CleanupOutcome.Failed,
                Summary = why.Problem == DatabaseProblem.Unsupported
                    ? why.Message
                    : "Nothing was removed. The history database couldn't be changed: " + why.Message,
            };
        }

        // Math.Max keeps the figure at 0 if the files ended up larger than before, so a negative
        // size is never reported.
        var recovered = Math.Max(0, sizeBefore - BrowserDatabase.FileSize(path) - auxPaths.Sum(BrowserDatabase.FileSize));
        return HistoryAnalysis.Result(Category, visits, pagesRemoved, pagesKept, recovered, notes);
    }

    /// <summary>Checks the open history database is one this cleaner knows how to change.</summary>
    internal static string CheckFormat(SqliteConnection db)
    {
        var schema = BrowserDatabase.Schema(db);
        // NumberStyles.None accepts bare digits only, with no sign or whitespace. A missing or
        // malformed value becomes -1, which fails the checks below.
        var version = int.TryParse(BrowserDatabase.Meta(db, "version"), NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v
            : -1;
        var readable = int.TryParse(BrowserDatabase.Meta(db, "last_compatible_version"), NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            ? w
            : -1;
        if (!BrowserDatabase.Has(schema, "urls", "id", "url", "visit_count", "typed_count", "last_visit_time") ||
            !BrowserDatabase.Has(schema, "visits", "id", "url", "visit_time", "transition") ||
            version < MinimumVersion ||
            readable < 0 || readable > KnownVersion)
        {
            throw CookieCleaner.Unsupported($"History v{version}");
        }

        return $"History v{version}";
    }

    /// <summary>Picks the visits in the range, removes what hangs off them, and repairs the page counters.</summary>
    /// <returns>Visits removed, pages deleted, and pages with a visit left before the range.</returns>
    private static (long Visits, long PagesRemoved, long PagesKept) DeleteVisits(
        SqliteConnection db, SqliteTransaction tx, Dictionary<string, HashSet<string>> schema, ResolvedRange range)
    {
        void Exec(string sql) => BrowserDatabase.Execute(db, sql, tx, ("@start", range.ChromiumStart.GetValueOrDefault()));
        bool Has(string table, params string[] columns) => BrowserDatabase.Has(schema, table, columns);

        // Leftover temp tables from an earlier run on this connection are dropped, so CREATE
        // doesn't fail.
        Exec("DROP TABLE IF EXISTS temp.pccare_visits");
        Exec("DROP TABLE IF EXISTS temp.pccare_urls");
        Exec("DROP TABLE IF EXISTS temp.pccare_doomed_urls");
        Exec("CREATE TEMP TABLE pccare_visits (id INTEGER PRIMARY KEY, url INTEGER, visit_time INTEGER)");
        Exec("INSERT INTO temp.pccare_visits SELECT id, url, visit_time FROM visits" +
             (range.IsAllTime ? "" : " WHERE visit_time >= @start"));
        // Zero makes the caller roll back, and none of the steps below run.
        var count = BrowserDatabase.Long(db, "SELECT COUNT(*) FROM temp.pccare_visits", tx);
        if (count == 0)
        {
            return (0, 0, 0);
        }

        // Counted before anything changes, so this is the number of pages whose history is thinned out.
        Exec("CREATE TEMP TABLE pccare_urls AS SELECT DISTINCT url AS id FROM temp.pccare_visits");

        // Everything keyed to the visit rather than the page: the visit source, the annotations, the
        // knowledge-graph edge, and the links that say which visits belong together. A cluster keeps its
        // other visits; one left with none of its visits is removed with them.
        if (Has("visit_source", "id")) Exec("DELETE FROM visit_source WHERE id IN (SELECT id FROM temp.pccare_visits)");
        if (Has("content_annotations", "visit_id")) Exec("DELETE FROM content_annotations WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
        if (Has("context_annotations", "visit_id")) Exec("DELETE FROM context_annotations WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
        if (Has("edge_visits", "visit_id")) Exec("DELETE FROM edge_visits WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
        if (Has("cluster_visit_duplicates", "visit_id", "duplicate_visit_id"))
        {
            Exec("DELETE FROM cluster_visit_duplicates WHERE visit_id IN (SELECT id FROM temp.pccare_visits) OR duplicate_visit_id IN (SELECT id FROM temp.pccare_visits)");
        }

        if (Has("clusters_and_visits", "cluster_id", "visit_id"))
        {
            Exec("DROP TABLE IF EXISTS temp.pccare_clusters");
            // The affected clusters are captured before their links are deleted. The two deletes
            // below then remove only the clusters that have no visit left at all.
            Exec("CREATE TEMP TABLE pccare_clusters AS SELECT DISTINCT cluster_id FROM clusters_and_visits WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
            Exec("DELETE FROM clusters_and_visits WHERE visit_id IN (SELECT id FROM temp.pccare_visits)");
            if (Has("cluster_keywords", "cluster_id"))
            {
                Exec("DELETE FROM cluster_keywords WHERE cluster_id IN (SELECT cluster_id FROM temp.pccare_clusters WHERE cluster_id NOT IN (SELECT cluster_id FROM clusters_and_visits))");
            }

            if (Has("clusters", "cluster_id"))
            {
                Exec("DELETE FROM clusters WHERE cluster_id IN (SELECT cluster_id FROM temp.pccare_clusters WHERE cluster_id NOT IN (SELECT cluster_id FROM clusters_and_visits))");
            }
        }

        // The sync marker is keyed by the visit's time (storage_key), which is just as much a
        // reference to the visit as its id.
        if (Has("history_sync_metadata", "storage_key"))
        {
            // storage_key holds a visit time, so sync rows for any visit at one of these times are
            // removed.
            Exec("DELETE FROM history_sync_metadata WHERE storage_key IN (SELECT visit_time FROM temp.pccare_visits)");
        }

        Exec("DELETE FROM visits WHERE id IN (SELECT id FROM temp.pccare_visits)");
        // These references are cleared after the visits themselves are gone. Surviving visits that
        // pointed at a removed visit are set to 0 rather than left pointing at an id that no
        // longer exists.
        if (Has("visits", "from_visit")) Exec("UPDATE visits SET from_visit = 0 WHERE from_visit IN (SELECT id FROM temp.pccare_visits)");
        if (Has("visits", "opener_visit")) Exec("UPDATE visits SET opener_visit = 0 WHERE opener_visit IN (SELECT id FROM temp.pccare_visits)");

        // A page with no visit left goes too, together with the rows that point at it — SQLite doesn't
        // cascade. The page itself is only taken when every visit to it is gone; one the person also
        // opened earlier keeps its earlier visits.
        Exec("CREATE TEMP TABLE pccare_doomed_urls AS SELECT u.id AS id, u.url AS url FROM urls u WHERE u.id IN (SELECT id FROM temp.pccare_urls) AND NOT EXISTS (SELECT 1 FROM visits v WHERE v.url = u.id)");
        if (Has("keyword_search_terms", "url_id")) Exec("DELETE FROM keyword_search_terms WHERE url_id IN (SELECT id FROM temp.pccare_doomed_urls)");
        if (Has("edge_keyword_search_terms_source", "url_id")) Exec("DELETE FROM edge_keyword_search_terms_source WHERE url_id IN (SELECT id FROM temp.pccare_doomed_urls)");
        if (Has("edge_urls", "url_id")) Exec("DELETE FROM edge_urls WHERE url_id IN (SELECT id FROM temp.pccare_doomed_urls)");
        if (Has("visited_links", "link_url_id")) Exec("DELETE FROM visited_links WHERE link_url_id IN (SELECT id FROM temp.pccare_doomed_urls)");

        // The start page's segments for the removed pages: the usage rows first, then the segments themselves.
        if (Has("segments", "id", "url_id"))
        {
            if (Has("segment_usage", "segment_id"))
            {
                Exec("DELETE FROM segment_usage WHERE segment_id IN (SELECT id FROM segments WHERE url_id IN (SELECT id FROM temp.pccare_doomed_urls))");
            }

            Exec("DELETE FROM segments WHERE url_id IN (SELECT id FROM temp.pccare_doomed_urls)");
        }

        // Returns the number of rows deleted, which is the count of pages gone entirely.
        var pagesRemoved = BrowserDatabase.ExecuteCount(db,
            "DELETE FROM urls WHERE id IN (SELECT id FROM temp.pccare_doomed_urls)", tx);

        // Correlated rather than a join: each page's counters come from the visits that remain, however many they are.
        var pagesKept = BrowserDatabase.ExecuteCount(db,
            "UPDATE urls SET visit_count = (SELECT COUNT(*) FROM visits v WHERE v.url = urls.id), " +
            $"typed_count = MIN(typed_count, (SELECT COUNT(*) FROM visits v WHERE v.url = urls.id AND (v.transition & 255) = {TypedTransition})), " +
            "last_visit_time = COALESCE((SELECT MAX(v.visit_time) FROM visits v WHERE v.url = urls.id), 0) " +
            "WHERE id IN (SELECT id FROM temp.pccare_urls)", tx);
        return (count, pagesRemoved, pagesKept);
    }

    /// <summary>
    /// Removes the companion database's records for the pages being forgotten, using SQLite's
    /// cross-database references. Pages that were still bookmarked when the cleanup started have
    /// their records kept.
    /// </summary>
    private static void CleanAuxiliary(
        SqliteConnection db, string path, string what, int knownVersion, ResolvedRange range,
        HashSet<string>? keep, List<string> notes, AuxiliaryCleanup cleanup)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var attached = false;
        try
        {
            BrowserDatabase.Execute(db, "ATTACH DATABASE @path AS aux", null, ("@path", path));
            attached = true;
            // A missing or non-numeric last_compatible_version fails TryParse. The companion file
            // is then treated as an unknown format and left alone.
            if (!int.TryParse(BrowserDatabase.Scalar(db,
                    "SELECT value FROM aux.meta WHERE key = 'last_compatible_version'")?.ToString(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var readable) ||
                readable > knownVersion)
            {
                notes.Add("The browser's saved " + what + " use a format PC Care doesn't know, so they were left unchanged.");
                return;
            }

            BrowserDatabase.Execute(db, "DROP TABLE IF EXISTS temp.pccare_keep");
            BrowserDatabase.Execute(db, "CREATE TEMP TABLE pccare_keep (url TEXT PRIMARY KEY)");
            // With no keep list the table stays empty, so NOT IN excludes nothing.
            if (keep is not null)
            {
                using var insert = db.CreateCommand();
                insert.CommandText = "INSERT OR IGNORE INTO temp.pccare_keep VALUES (@u)";
                // One prepared command is reused for every URL, with only its value changing.
                // INSERT OR IGNORE skips URLs already listed.
                var parameter = insert.Parameters.Add("@u", SqliteType.Text);
                foreach (var url in keep)
                {
                    parameter.Value = url;
                    insert.ExecuteNonQuery();
                }
            }

            // The transaction is opened only after ATTACH, because SQLite refuses to attach a
            // database inside an open transaction. The history transaction is already committed by
            // this point for the same reason.
            using var tx = db.BeginTransaction();
            // The cleanup reads temp.pccare_doomed_urls, which DeleteVisits left on this
            // connection. Running it on another connection, or before DeleteVisits, would find no
            // such table. keep is null for the shortcuts, and CleanTopSites never reads it.
            cleanup(db, tx, range, keep!);
            tx.Commit();
        }
        catch (SqliteException)
        {
            notes.Add("The browser's saved " + what + " for the removed pages couldn't be updated (the file may be in use); they were left as they were.");
        }
        finally
        {
            if (attached)
            {
                // A failed detach is swallowed so it can't replace the note or the outcome already
                // recorded. The alias "aux" may then stay attached for the rest of the cleanup.
                try { BrowserDatabase.Execute(db, "DETACH DATABASE aux"); } catch (SqliteException) { }
            }
        }
    }

    /// <summary>Icon records with no page left, and the favicon rows behind them.</summary>
    private static void CleanFavicons(SqliteConnection db, SqliteTransaction tx, ResolvedRange range, HashSet<string> keep)
    {
        var schema = BrowserDatabase.Schema(db, "aux");
        if (!BrowserDatabase.Has(schema, "icon_mapping", "page_url", "icon_id") ||
            !BrowserDatabase.Has(schema, "favicons", "id") ||
            !BrowserDatabase.Has(schema, "favicon_bitmaps", "icon_id"))
        {
            return;
        }

        BrowserDatabase.Execute(db, "DROP TABLE IF EXISTS temp.pccare_icons", tx);
        // The icon ids are collected before the mappings are deleted. Once the mappings are gone,
        // nothing links these icons to the removed pages.
        BrowserDatabase.Execute(db,
            "CREATE TEMP TABLE pccare_icons AS SELECT DISTINCT icon_id FROM aux.icon_mapping WHERE page_url IN " +
            "(SELECT url FROM temp.pccare_doomed_urls WHERE url NOT IN (SELECT url FROM temp.pccare_keep))", tx);
        BrowserDatabase.Execute(db,
            "DELETE FROM aux.icon_mapping WHERE page_url IN (SELECT url FROM temp.pccare_doomed_urls WHERE url NOT IN (SELECT url FROM temp.pccare_keep))", tx);
        // Only icons that no page maps to any longer are removed, and this check happens after the
        // mapping delete. Bitmaps are deleted before their favicons because SQLite doesn't
        // cascade.
        BrowserDatabase.Execute(db,
            "DELETE FROM aux.favicon_bitmaps WHERE icon_id IN (SELECT icon_id FROM temp.pccare_icons WHERE icon_id NOT IN (SELECT icon_id FROM aux.icon_mapping))", tx);
        BrowserDatabase.Execute(db,
            "DELETE FROM aux.favicons WHERE id IN (SELECT icon_id FROM temp.pccare_icons WHERE icon_id NOT IN (SELECT icon_id FROM aux.icon_mapping))", tx);
    }

    /// <summary>Most visited entries for the forgotten pages.</summary>
    private static void CleanTopSites(SqliteConnection db, SqliteTransaction tx, ResolvedRange range, HashSet<string> keep)
    {
        var schema = BrowserDatabase.Schema(db, "aux");
        if (!BrowserDatabase.Has(schema, "top_sites", "url"))
        {
            return;
        }

        BrowserDatabase.Execute(db,
            "DELETE FROM aux.top_sites WHERE url IN (SELECT url FROM temp.pccare_doomed_urls)", tx);
    }

    /// <summary>Deletes the browser's cache of visited links, so links to removed pages stop showing as visited.</summary>
    private static void DeleteVisitedLinksCache(BrowserProfile profile, List<string> notes)
    {
        var path = Path.Combine(profile.DataDirectory, "Visited Links");
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add("Links to removed pages may still show as visited until the browser refreshes its list.");
        }
    }

    /// <summary>
    /// The pages a bookmark points at, read from the bookmarks file as it was when the cleanup started.
    /// Their saved icons are kept: the favorite isn't a history entry even when the page is also visited.
    /// </summary>
    internal static HashSet<string> BookmarkedUrls(BrowserProfile profile)
    {
        var urls = new HashSet<string>(StringComparer.Ordinal);
        static void Walk(JsonElement node, HashSet<string> urls)
        {
            // Anything other than an object, such as a separator or a stray value, contributes no
            // URL.
            if (node.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (node.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
            {
                // The comparer is ordinal, so URLs differing only in case stay separate entries.
                urls.Add(url.GetString()!);
            }

            if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in children.EnumerateArray())
                {
                    Walk(child, urls);
                }
            }
        }

        var path = Path.Combine(profile.DataDirectory, "Bookmarks");
        try
        {
            if (!File.Exists(path))
            {
                return urls;
            }

            // Opened for reading directly: Chromium holds its own handle with write sharing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.TryGetProperty("roots", out var roots) && roots.ValueKind == JsonValueKind.Object)
            {
                foreach (var root in roots.EnumerateObject())
                {
                    Walk(root.Value, urls);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable bookmarks hold back only the pages read so far.
        }

        return urls;
    }

    private delegate void AuxiliaryCleanup(SqliteConnection db, SqliteTransaction tx, ResolvedRange range, HashSet<string> keep);
}

/// <summary>Reports for the history cleaner.</summary>
internal static class HistoryAnalysis
{
    public static CategoryAnalysis Build(
        DataCategory category, long visits, long pages, DateTimeOffset? earliest, DateTimeOffset? latest, string? version)
    {
        if (visits == 0)
        {
            return new CategoryAnalysis { Category = category, Status = CategoryStatus.Empty, Summary = "No history in this range", FormatVersion = version };
        }

        var summary = $"{Format.Count(visits, "visit")} to {Format.Count(pages, "page")}";
        if (earliest is not null && latest is not null)
        {
            // When both ends fall on the same short date, the range is shown as a single day.
            summary += Format.ShortDate(earliest.Value) == Format.ShortDate(latest.Value)
                ? ", on " + Format.ShortDate(earliest.Value)
                : ", " + Format.ShortDate(earliest.Value) + " to " + Format.ShortDate(latest.Value);
        }

        return new CategoryAnalysis
        {
            Category = category, Status = CategoryStatus.Ready, Items = visits, Groups = pages,
            Earliest = earliest, Latest = latest, Summary = summary, FormatVersion = version,
        };
    }

    public static CategoryResult Result(
        DataCategory category, long visits, long pagesRemoved, long pagesKept, long recovered, List<string> notes)
    {
        var summary = $"Removed {Format.Count(visits, "visit")} and {Format.Count(pagesRemoved, "page")} from the history";
        if (pagesKept > 0)
        {
            summary += $"; {Format.Count(pagesKept, "page")} you also visited before the range keep those earlier visits";
        }

        summary += recovered > 0
            ? ". The history files shrank by " + Format.Bytes(recovered) + "."
            : ". The history files stayed the same size (too little was removed to free whole blocks of the file).";
        return new CategoryResult
        {
            Category = category, Outcome = CleanupOutcome.Completed,
            ItemsRemoved = visits, GroupsRemoved = pagesRemoved, BytesRecovered = recovered, Summary = summary, Notes = notes,
        };
    }
}
