/*
 * Checks ChartQueue on a SQLite file in a fresh temp directory for each test, plus
 * ServerConfiguration saving and scoping, ServerLog's last-error rule and redeeming pairing codes.
 * Queue tests feed chart openings per scope, take jobs with Next and settle them with Finish.
 * Scalar reads queue.sqlite directly to see retry times and stored bodies that the API does not
 * expose.
 */
using Microsoft.Data.Sqlite;
using SybeRo.T2med;
using T2medServer;

public sealed class ChartQueueTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly ChartQueue queue;

    public ChartQueueTests() => queue = new ChartQueue(directory);

    public void Dispose()
    {
        // Pooled connections can keep queue.sqlite open, which would make the recursive delete
        // fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(directory, true);
    }

    private long Scalar(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(directory, "queue.sqlite"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // For an UPDATE, ExecuteScalar returns null and Convert.ToInt64 turns that into 0, so
        // Scalar also serves statements that have no result.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    private static ChartOpening Opening(string id) => new(id, "p-" + id, new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc));

    [Fact]
    public void ARescannedOpeningIsQueuedOnce()
    {
        // Two new openings are counted, and a rescan of o1 in scope s adds none. The same id under
        // another scope counts again.
        Assert.Equal(2, queue.AcceptHistory("s", new[] { Opening("o1"), Opening("o2") }));
        Assert.Equal(0, queue.AcceptHistory("s", new[] { Opening("o1") }));
        Assert.Equal(1, queue.AcceptHistory("other", new[] { Opening("o1") }));
        Assert.Equal("p-o1", queue.Next("s")!.Target.PatientId);
    }

    [Fact]
    public void FailuresBackOffUpToFiveMinutes()
    {
        queue.AcceptHistory("s", new[] { Opening("o1") });
        var job = queue.Next("s")!;
        // After three attempts the job waits 16 to 17 seconds, so Next returns nothing. After nine
        // attempts the wait is capped at 300 seconds, and the body stays stored until the job is
        // done.
        queue.Finish(job.Key, "pending", 3);
        Assert.Null(queue.Next("s"));
        Assert.InRange(Scalar("SELECT retry_at - updated_at FROM history_openings"), 16, 17);
        queue.Finish(job.Key, "pending", 9);
        Assert.InRange(Scalar("SELECT retry_at - updated_at FROM history_openings"), 300, 301);
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM history_openings WHERE body IS NOT NULL"));
        queue.Finish(job.Key, "done");
        Assert.Equal(0, Scalar("SELECT COUNT(*) FROM history_openings WHERE body IS NOT NULL"));
    }

    [Fact]
    public void LegacyChartsMoveOnceUnderTheFirstScope()
    {
        var body = ServerConfiguration.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new ChartTarget(PatientId: "legacy")));
        void Legacy(string id)
        {
            using var connection = new SqliteConnection("Data Source=" + Path.Combine(directory, "queue.sqlite"));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO charts VALUES($id, $body, 'pending', 0, 0, 0)";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$body", body);
            command.ExecuteNonQuery();
        }
        Legacy("c1");
        var start = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // For a new scope the checkpoint starts with both times at start, and the pending legacy
        // row moves under this first scope.
        Assert.Equal(new HistoryCheckpoint(start, start), queue.GetOrStartHistory("first", start, true));
        Assert.Equal("legacy", queue.Next("first")!.Target.PatientId);
        Legacy("c2");
        // Migration happens once. c2, added afterwards, is not handed to the second scope, and
        // only c1 ends up migrated with its body removed.
        queue.GetOrStartHistory("second", start, true);
        Assert.Null(queue.Next("second"));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM charts WHERE status='migrated' AND body IS NULL"));
        queue.MarkScanned("first", start.AddHours(1));
        // An earlier time does not move ScannedThrough back, so it stays at one hour.
        queue.MarkScanned("first", start.AddMinutes(30));
        Assert.Equal(start.AddHours(1), queue.GetOrStartHistory("first", start, true).ScannedThrough);
        // Before MarkSaved, SavedFrom returns the start. Afterwards it returns the saved time
        // minus the overlap: 01:00 minus 5 minutes gives 00:55.
        Assert.Equal(start, queue.SavedFrom("first", TimeSpan.FromMinutes(5)));
        queue.MarkSaved("first", start.AddHours(1));
        Assert.Equal(start.AddMinutes(55), queue.SavedFrom("first", TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void PruneKeepsPendingRowsAndStatusCountsPerScope()
    {
        queue.AcceptHistory("s", new[] { Opening("o1"), Opening("o2"), Opening("o3") });
        queue.AcceptHistory("other", new[] { Opening("o4") });
        queue.Finish(queue.Next("s")!.Key, "done");
        queue.Finish(queue.Next("s")!.Key, "conflict");
        var status = queue.Status("s");
        Assert.Equal((1L, 1L), (status.Pending, status.Conflicts));
        Assert.NotNull(status.Import);
        Assert.Null(status.Scan);
        Assert.Equal((0L, 0L), (queue.Status(null).Pending, queue.Status(null).Conflicts));
        Scalar("UPDATE history_openings SET updated_at = 0");
        queue.Prune();
        // Prune removed the done and conflict rows and kept o3 and o4, both pending.
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM history_openings WHERE status='pending'"));
        Assert.Equal(2, Scalar("SELECT COUNT(*) FROM history_openings"));
    }
}

public sealed class ServerConfigurationTests
{
    public ServerConfigurationTests() => Place.Clear();

    [Fact]
    public void SavesEncryptedAndScopesHistoryPerSite()
    {
        Assert.Null(ServerConfiguration.Load());
        var device = new CloudDevice("client", "location", "device", "secret-key");
        var configuration = new ServerConfiguration(Place.Database, device, "code", "key");
        configuration.Save();
        Assert.DoesNotContain("secret-key", File.ReadAllText(Path.Combine(ServerConfiguration.DirectoryPath, "settings.dpapi")));
        Assert.Equal(configuration, ServerConfiguration.Load());
        var scope = configuration.GetHistoryScope();
        // The scope needs a device. It changes with the database port, and after a site change,
        // even when the same device is attached again.
        Assert.Null((configuration with { Device = null }).GetHistoryScope());
        Assert.NotEqual(scope, (configuration with { Database = Place.Database.Replace("16569", "16570") }).GetHistoryScope());
        var detached = configuration.DetachForSiteChange();
        Assert.Equal((null, true, "code"), (detached.Device, detached.SyncPaused, detached.PairingCode));
        Assert.NotEqual(scope, (detached with { Device = device }).GetHistoryScope());
    }

    [Fact]
    public void OpensTheDatabaseOnLoopbackReadOnly()
    {
        // With another host name in the string, the test still expects a readable read-only
        // database and a 404 FhirException for an unknown id.
        var database = ServerConfiguration.OpenDatabase(Place.Database.Replace("127.0.0.1", "db.example.org"));
        database.VerifyReadOnly();
        Assert.Equal(404, Assert.Throws<FhirException>(() => database.Get("none")).Status);
    }

    [Fact]
    public void TheLastErrorIsClearedByARecoveredScan()
    {
        Assert.Null(ServerLog.LastError());
        ServerLog.Error("Zeile 1\nZeile 2");
        ServerLog.Write("Dienst läuft");
        // A multi-line error is stored as one line, and an ordinary message leaves it in place
        // until the recovered-scan message clears it.
        Assert.Equal("Zeile 1 Zeile 2", ServerLog.LastError());
        ServerLog.Write("Scan wieder in Ordnung");
        Assert.Null(ServerLog.LastError());
    }
}

public sealed class MiveniaTests
{
    [Fact]
    public void PairingAgainAtTheSameLocationKeepsTheDeviceAndACodeIsRedeemedOnce()
    {
        var device = Cloud.Pair();
        var code = ServerConfiguration.NewKey(16);
        Cloud.Approve(code, "client-1", device.LocationId);
        var again = Mivenia.RedeemAsync(code, ServerConfiguration.NewKey(), device).GetAwaiter().GetResult()!;
        // Redeeming keeps the device and location ids. The new key passed in replaces the old one,
        // which the cloud then refuses.
        Assert.Equal((device.DeviceId, device.LocationId), (again.DeviceId, again.LocationId));
        var refused = Assert.Throws<MiveniaConnectionException>(() => Mivenia.RedeemAsync(code, ServerConfiguration.NewKey(), null).GetAwaiter().GetResult());
        Assert.Equal("Mivenia meldet Status 409: Code wurde bereits eingelöst", refused.Message);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, Assert.Throws<MiveniaConnectionException>(() => Mivenia.CheckAsync(device).GetAwaiter().GetResult()).Status);
        Mivenia.CheckAsync(again).GetAwaiter().GetResult();
    }
}
