using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Miravex.PcCare.Browsers.Sqlite;

/// <summary>
/// The browser stores are SQLite databases the browser itself keeps open for writing. PC Care only
/// ever opens one when it has to, says why, and translates a lock into something a person can act
/// on: close the browser and try again.
/// </summary>
public sealed class BrowserDatabaseException(DatabaseProblem problem, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public DatabaseProblem Problem { get; } = problem;
}

internal static class BrowserDatabase
{
    /// <summary>
    /// Opens a database read-only for measurement. It doesn't take the browser's write lock, so
    /// asking how much data there is never interferes with a browser that's running.
    /// </summary>
    public static SqliteConnection OpenReadOnly(string path) => Open(path, SqliteOpenMode.ReadOnly);

    /// <summary>
    /// Opens a database for deleting rows, and takes it exclusively.
    /// </summary>
    /// <remarks>
    /// The pragma and the immediate transaction take the database before anything is deleted, so a
    /// browser that's still running is reported here rather than halfway through a cleanup.
    /// </remarks>
    public static SqliteConnection OpenExclusive(string path)
    {
        // The connection comes back open with exclusive locking mode set but no transaction, so
        // the first write keeps the lock until the connection is disposed.
        var connection = Open(path, SqliteOpenMode.ReadWrite);
        try
        {
            // In exclusive mode the lock taken by the next transaction isn't released when that
            // transaction ends.
            Execute(connection, "PRAGMA locking_mode = EXCLUSIVE");
            // BEGIN IMMEDIATE takes the write lock at once, so a running browser fails here with
            // SQLITE_BUSY after the two-second timeout rather than during a delete.
            Execute(connection, "BEGIN IMMEDIATE");
            // Nothing has been written, so rolling back only ends the probe transaction; the
            // exclusive lock stays with the connection.
            Execute(connection, "ROLLBACK");
            return connection;
        }
        catch (SqliteException ex)
        {
            // The caller never receives a connection that failed to lock, so it's released here
            // before the problem is rethrown.
            connection.Dispose();
            throw Classify(ex, path);
        }
    }

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        // Without this check a read-write open could go on to create an empty database where the
        // browser's file should be.
        if (!File.Exists(path))
            throw new BrowserDatabaseException(DatabaseProblem.Missing, "The file doesn't exist.");

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
            // Two seconds covers a momentary lock. A browser holding the database for longer than
            // that didn't close, so waiting longer wouldn't help and would only stall the screen.
            DefaultTimeout = 2,
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            // Sqlite opens lazily. Reaching the catalog tables is what proves the file is a readable
            // database rather than something else wearing its name, and it's what raises the lock.
            Scalar(connection, "SELECT COUNT(*) FROM sqlite_master");
            return connection;
        }
        catch (SqliteException ex)
        {
            // Opening a connection can succeed and the catalog query still fail, so the open
            // connection is disposed before the classified error is thrown.
            connection.Dispose();
            throw Classify(ex, path);
        }
    }

    /// <summary>
    /// A database that isn't a database doesn't look different from a locked one in the exception, so
    /// the situation is decided from the file's state and the engine's code rather than guessed from
    /// the message alone.
    /// </summary>
    internal static BrowserDatabaseException Classify(SqliteException ex, string path) => ex.SqliteErrorCode switch
    {
        // Engine codes, not Win32: 5 is SQLITE_BUSY and 6 is SQLITE_LOCKED.
        5 or 6 => new BrowserDatabaseException(DatabaseProblem.InUse,
            "It's in use by the browser or another program.", ex),
        // 26 is SQLITE_NOTADB: a file that isn't a database. 11 is SQLITE_CORRUPT.
        11 or 26 => new BrowserDatabaseException(DatabaseProblem.Damaged,
            "The file is damaged or isn't a database PC Care can read.", ex),
        // 3 is SQLITE_PERM and 23 is SQLITE_AUTH: access was refused.
        3 or 23 => new BrowserDatabaseException(DatabaseProblem.AccessDenied,
            "Windows didn't allow PC Care to open it.", ex),
        // 14 is SQLITE_CANTOPEN. Once the file is known to exist, it's treated as in use or
        // protected. Only a file that's truly gone is reported as missing.
        14 => File.Exists(path)
            ? new BrowserDatabaseException(DatabaseProblem.InUse,
                "It couldn't be opened; it may be in use or protected.", ex)
            : new BrowserDatabaseException(DatabaseProblem.Missing, "The file doesn't exist.", ex),
        _ => new BrowserDatabaseException(DatabaseProblem.Damaged,
            $"The database reported an error (code {ex.SqliteErrorCode}).", ex),
    };

    /// <summary>
    /// Every helper takes SQL text and binds values by name; a value is never spliced into the
    /// text.
    /// </summary>
    public static void Execute(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null, params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, sql, transaction, parameters);
        command.ExecuteNonQuery();
    }

    public static int ExecuteCount(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null, params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, sql, transaction, parameters);
        // The count is the number of rows changed by the statement, so for a DELETE it's how many
        // rows went.
        return command.ExecuteNonQuery();
    }

    public static object? Scalar(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null, params (string Name, object Value)[] parameters)
    {
        using var command = Command(connection, sql, transaction, parameters);
        var value = command.ExecuteScalar();
        // A NULL column and a query that returns no row both come back as null here.
        return value is DBNull ? null : value;
    }

    public static long Long(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null, params (string Name, object Value)[] parameters) =>
        Convert.ToInt64(Scalar(connection, sql, transaction, parameters) ?? 0L,
            CultureInfo.InvariantCulture);

    public static long? NullableLong(SqliteConnection connection, string sql,
        SqliteTransaction? transaction = null, params (string Name, object Value)[] parameters)
    {
        var value = Scalar(connection, sql, transaction, parameters);
        // Unlike Long, this keeps "no value" distinct from 0.
        return value is null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql,
        SqliteTransaction? transaction, (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Every table and its columns, so a column can be removed only when the browser actually has one
    /// and not because it's one a release or two newer.
    /// </summary>
    public static Dictionary<string, HashSet<string>> Schema(SqliteConnection connection, string schemaName = "main")
    {
        // Case is ignored for table and column names, to match how SQLite resolves identifiers.
        var tables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        var names = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // Draining the reader before reading the columns, so the two queries aren't nested.
            var quotedSchema = "\"" + schemaName?.Replace("\"", "\"\"") + "\"";
            command.CommandText = $"SELECT name FROM {quotedSchema}.sqlite_master WHERE type = 'table'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                names.Add(reader.GetString(0));
        }

        foreach (var name in names)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info(@t, @s)";
            command.Parameters.AddWithValue("@t", name);
            command.Parameters.AddWithValue("@s", schemaName);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                columns.Add(reader.GetString(0));
            tables[name] = columns;
        }

        return tables;
    }

    public static bool Has(Dictionary<string, HashSet<string>> schema, string table, params string[] columns) =>
        schema.TryGetValue(table, out var present) && columns.All(present.Contains);

    /// <summary>
    /// A value from the database's meta table, or null when there's no such key or table.
    /// </summary>
    public static string? Meta(SqliteConnection connection, string key)
    {
        try
        {
            return Scalar(connection, "SELECT value FROM meta WHERE key = @k", null, ("@k", key))?.ToString();
        }
        catch (SqliteException)
        {
            // A database with no meta table is a different revision, and leaving the key alone is the
            // safe reading of it.
            return null;
        }
    }

    /// <summary>
    /// A database's size with its write-ahead and journal files counted, since deleting rows
    /// changes all three.
    /// </summary>
    public static long FileSize(string path)
    {
        long total = 0;
        // A database has either a -journal or a -wal file at a time, depending on its mode, and a
        // missing file just adds nothing.
        foreach (var candidate in new[] { path, path + "-journal", path + "-wal" })
        {
            try
            {
                var info = new FileInfo(candidate);
                if (info.Exists) total += info.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>
    /// Rebuilds the database so the space the deleted rows occupied goes back to Windows, and
    /// checkpoints the write-ahead log so the removal lands in the file and leaves no second file
    /// behind.
    /// </summary>
    public static void Compact(SqliteConnection connection)
    {
        // VACUUM can't run inside a transaction and needs the write lock, so it's only used on a
        // connection that holds no open transaction.
        Execute(connection, "VACUUM");
        // Only a WAL database has anything in the log to checkpoint, so the pragma is only issued there.
        if (string.Equals(Scalar(connection, "PRAGMA journal_mode")?.ToString(), "wal",
            StringComparison.OrdinalIgnoreCase))
            Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE)");
    }
}
