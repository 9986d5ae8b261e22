/*
 * Keeps a SQLite work queue of chart openings in queue.sqlite, along with per-scope scan
 * checkpoints and a digest per synced id. GetOrStartHistory creates a scope's checkpoint, and
 * AcceptHistory then enqueues openings as protected JSON. Next returns the oldest due pending row,
 * and Finish records its outcome and the next retry time. MarkScanned, SavedFrom and MarkSaved
 * track two separate scan positions, and HasSynced and RecordSync compare stored digests. Every
 * method opens its own connection; checkpoint times are stored as DateTime ticks and row
 * timestamps as Unix seconds.
 */
using Microsoft.Data.Sqlite;
using SybeRo.T2med;
using System.Text.Json;

namespace T2medServer;

/// <summary>
/// AcceptHistory fills only PatientId, so the other properties stay null for queued openings.
/// </summary>
internal sealed record ChartTarget(
    string? FirstName = null,
    string? LastName = null,
    string? BirthDate = null,
    string? PatientId = null
);

/// <summary>
/// Key is the history_openings id to pass back to Finish; Attempts is the stored count as read by
/// Next.
/// </summary>
internal sealed record QueuedChart(string Key, ChartTarget Target, int Attempts);
internal sealed record HistoryCheckpoint(DateTime Since, DateTime ScannedThrough);

internal sealed class ChartQueue {
    private readonly string connectionString;

    /// <summary>
    /// Creates the directory if needed, using ServerConfiguration.DirectoryPath when none is given,
    /// and sets a 5 second default command timeout.
    /// </summary>
    public ChartQueue(string? directory = null) {
        directory ??= ServerConfiguration.DirectoryPath;
        Directory.CreateDirectory(directory);
        connectionString = new SqliteConnectionStringBuilder {
            DataSource = Path.Combine(directory, "queue.sqlite"), DefaultTimeout = 5
        }.ConnectionString;
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a column added later
        // needs the separate check below.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS charts (
                id TEXT PRIMARY KEY, body BLOB, status TEXT NOT NULL, attempts INTEGER NOT NULL,
                retry_at INTEGER NOT NULL, updated_at INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS synced (id TEXT PRIMARY KEY, digest TEXT NOT NULL, updated_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS history_checkpoint (
                scope TEXT PRIMARY KEY, since_ticks INTEGER NOT NULL, scanned_ticks INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS history_openings (
                id TEXT PRIMARY KEY, scope TEXT NOT NULL, body BLOB, status TEXT NOT NULL,
                attempts INTEGER NOT NULL, retry_at INTEGER NOT NULL, updated_at INTEGER NOT NULL
            );
            CREATE INDEX IF NOT EXISTS history_due ON history_openings(scope, status, retry_at);
            """;
        command.ExecuteNonQuery();
        // table_info returns one row per column, with the column name at index 1; a missing
        // change_scanned_ticks is added as nullable, and SavedFrom treats NULL as not yet saved.
        command.CommandText = "PRAGMA table_info(history_checkpoint)";
        List<string> columns = [];
        using (SqliteDataReader table = command.ExecuteReader()) {
            while (table.Read()) {
                columns.Add(table.GetString(1));
            }
        }
        if (!columns.Contains("change_scanned_ticks")) {
            command.CommandText = "ALTER TABLE history_checkpoint ADD COLUMN change_scanned_ticks INTEGER";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs in one transaction. With migrateLegacy set and no checkpoint row for any scope, pending
    /// charts rows are copied into this scope and marked migrated with their body cleared. That
    /// copy must come before the checkpoint insert, or NOT EXISTS would see the new row and skip
    /// it. An existing checkpoint keeps its values and start is ignored.
    /// </summary>
    public HistoryCheckpoint GetOrStartHistory(string scope, DateTime start, bool migrateLegacy) {
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$start", start.Ticks);
        command.Parameters.AddWithValue("$migrateLegacy", migrateLegacy);
        command.CommandText = """
            INSERT OR IGNORE INTO history_openings
                SELECT id, $scope, body, status, attempts, retry_at, updated_at FROM charts
                WHERE $migrateLegacy AND status='pending' AND NOT EXISTS (SELECT 1 FROM history_checkpoint);
            UPDATE charts SET status='migrated', body=NULL
                WHERE $migrateLegacy AND status='pending' AND NOT EXISTS (SELECT 1 FROM history_checkpoint);
            INSERT OR IGNORE INTO history_checkpoint (scope, since_ticks, scanned_ticks)
                VALUES($scope, $start, $start);
            """;
        command.ExecuteNonQuery();
        command.CommandText =
            "SELECT since_ticks, scanned_ticks FROM history_checkpoint WHERE scope=$scope";
        HistoryCheckpoint checkpoint;
        using (var reader = command.ExecuteReader()) {
            // The INSERT OR IGNORE above guarantees a row for this scope, so the result of Read is
            // not checked.
            reader.Read();
            checkpoint = new(Utc(reader.GetInt64(0)), Utc(reader.GetInt64(1)));
        }
        transaction.Commit();
        return checkpoint;
    }

    public int AcceptHistory(string scope, IReadOnlyList<ChartOpening> openings) {
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT OR IGNORE INTO history_openings VALUES($id,$scope,$body,'pending',0,$now,$now)";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$now", Now());
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var body = command.Parameters.Add("$body", SqliteType.Blob);
        int accepted = 0;
        foreach (ChartOpening opening in openings) {
            // The id hashes the scope, the opening id and the opening time, so sending the same
            // opening again hits the primary key; INSERT OR IGNORE then skips it and adds 0 to
            // accepted instead of 1.
            id.Value = ServerConfiguration.Hash($"{scope}:{opening.Id}:{opening.OpenedAt.Ticks}");
            // retry_at equal to now makes each new row due at once.
            body.Value = ServerConfiguration.Protect(JsonSerializer.SerializeToUtf8Bytes(
                new ChartTarget(BirthDate: null, PatientId: opening.PatientId)));
            accepted += command.ExecuteNonQuery();
        }
        transaction.Commit();
        return accepted;
    }

    /// <summary>
    /// Example: since 1,000 ticks, change_scanned_ticks 5,000 and overlap 2,000 give 3,000; with
    /// since 4,000 the result is 4,000; a NULL column gives since. Throws when GetOrStartHistory
    /// has not created the scope.
    /// </summary>
    public DateTime SavedFrom(string scope, TimeSpan overlap) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT since_ticks, change_scanned_ticks FROM history_checkpoint WHERE scope=$scope";
        command.Parameters.AddWithValue("$scope", scope);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read()) {
            throw new InvalidOperationException("Aufrufhistorie ist noch nicht initialisiert.");
        }
        long since = reader.GetInt64(0);
        return Utc(reader.IsDBNull(1) ? since : Math.Max(since, reader.GetInt64(1) - overlap.Ticks));
    }

    /// <summary>
    /// Overwrites change_scanned_ticks unconditionally, so unlike MarkScanned it can move
    /// backwards; an unknown scope updates nothing.
    /// </summary>
    public void MarkSaved(string scope, DateTime through) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE history_checkpoint SET change_scanned_ticks=$through WHERE scope=$scope
            """;
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$through", through.Ticks);
        command.ExecuteNonQuery();
    }

    public void MarkScanned(string scope, DateTime through) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // MAX stops scanned_ticks from moving backwards when an older through is passed.
        command.CommandText =
            "UPDATE history_checkpoint SET scanned_ticks=MAX(scanned_ticks,$through) WHERE scope=$scope";
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$through", through.Ticks);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the earliest due pending row, with ties broken by rowid insertion order, without
    /// claiming it. The row stays pending until Finish runs, so repeated calls return the same row;
    /// returns null when nothing is due.
    /// </summary>
    public QueuedChart? Next(string scope) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, body, attempts FROM history_openings
            WHERE scope=$scope AND status='pending' AND retry_at <= $now
            ORDER BY retry_at, rowid LIMIT 1
            """;
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$now", Now());
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Pending rows still hold a body, because Finish clears it only for other statuses.
        byte[] protectedTarget = (byte[])reader.GetValue(1);
        ChartTarget target = JsonSerializer.Deserialize<ChartTarget>(
            ServerConfiguration.Unprotect(protectedTarget))!;
        return new(reader.GetString(0), target, reader.GetInt32(2));
    }

    /// <summary>
    /// retry_at is written for every status, but Next reads it only for pending rows.
    /// </summary>
    public void Finish(string key, string status, int attempts = 0) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE history_openings SET status=$status, attempts=$attempts, updated_at=$now, retry_at=$retry,
                body=CASE WHEN $status = 'pending' THEN body ELSE NULL END WHERE id=$id;
            """;
        command.Parameters.AddWithValue("$id", key);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$attempts", attempts);
        command.Parameters.AddWithValue("$now", Now());
        // The delay in seconds is 2 << min(attempts, 8), capped at 300: attempts 0 gives 2, 3
        // gives 16 and 7 gives 256, while 8 or more gives 512, which is clipped to 300. Capping
        // the shift count keeps the value bounded for large attempts.
        command.Parameters.AddWithValue("$retry", Now() + Math.Min(300, 2 << Math.Min(attempts, 8)));
        command.ExecuteNonQuery();
    }

    public bool HasSynced(string id, string digest) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT digest FROM synced WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        // ExecuteScalar yields null when no row exists, so an unseen id compares unequal;
        // object.Equals uses string value equality.
        return Equals(command.ExecuteScalar(), digest);
    }

    public void RecordSync(string id, string digest) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO synced VALUES($id, $digest, $now)
            ON CONFLICT(id) DO UPDATE SET digest=$digest, updated_at=$now;
            """;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$digest", digest);
        command.Parameters.AddWithValue("$now", Now());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Scan comes from checkpoint ticks, Import from updated_at in Unix seconds, so the two
    /// convert differently.
    /// </summary>
    public (DateTime? Scan, DateTime? Import, long Pending, long Conflicts) Status(string? scope) {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // Each sub-select yields one value, so the single row always exists; COUNT gives 0, and
        // MAX or a missing checkpoint gives NULL, when nothing matches.
        command.CommandText = """
            SELECT (SELECT scanned_ticks FROM history_checkpoint WHERE scope=$scope),
                (SELECT MAX(updated_at) FROM history_openings WHERE scope=$scope AND status='done'),
                (SELECT COUNT(*) FROM history_openings WHERE scope=$scope AND status='pending'),
                (SELECT COUNT(*) FROM history_openings WHERE scope=$scope AND status='conflict');
            """;
        // A null scope binds SQL NULL, and scope=NULL is never true, so the result is (null, null,
        // 0, 0).
        command.Parameters.AddWithValue("$scope", scope ?? (object)DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        reader.Read();
        DateTime? scan = reader.IsDBNull(0) ? null : Utc(reader.GetInt64(0));
        DateTime? import = reader.IsDBNull(1) ? null : DateTimeOffset.FromUnixTimeSeconds(
            reader.GetInt64(1)).UtcDateTime;
        return (scan, import, reader.GetInt64(2), reader.GetInt64(3));
    }

    /// <summary>
    /// Removes non-pending rows last updated over 30 days (2,592,000 seconds) ago; pending rows
    /// stay regardless of age.
    /// </summary>
    public void Prune() {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "DELETE FROM history_openings WHERE status <> 'pending' AND updated_at < $cutoff";
        command.Parameters.AddWithValue("$cutoff", Now() - 30 * 86400);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call gets a fresh open connection, which the caller disposes through using.
    /// </summary>
    private SqliteConnection Open() {
        SqliteConnection connection = new(connectionString);
        connection.Open();
        return connection;
    }

    private static DateTime Utc(long ticks) => new(ticks, DateTimeKind.Utc);
    /// <summary>
    /// Unix seconds here, unlike the checkpoint columns, which hold DateTime ticks.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
