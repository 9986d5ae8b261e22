/*
 * Runs the service loop end to end against the practice database and the cloud, then checks job
 * states, log lines, the last error and what the cloud stored. Each test seeds patients and chart
 * openings through Practice. Run then saves the configuration, starts history an hour back for its
 * scope and polls the condition every 200 ms until it holds or 30 seconds pass. Afterwards Run
 * cancels the loop and requires that it ended through cancellation.
 */
using T2medServer;

public sealed class ServerHostTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from emptied practice tables
    /// and a fresh Place.Clear.
    /// </summary>
    public ServerHostTests()
    {
        Practice.Clear();
        Place.Clear();
    }

    /// <summary>Saves the configuration, starts history an hour back and runs the service loop until the condition holds.</summary>
    private static string Run(ServerConfiguration configuration, Func<bool> until)
    {
        configuration.Save();
        var scope = configuration.GetHistoryScope()!;
        // Starting an hour back puts openings stamped a few minutes ago inside the scanned range.
        new ChartQueue().GetOrStartHistory(scope, DateTime.UtcNow.AddHours(-1), false);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = Task.Run(() => new ServerHost().RunAsync(stop.Token));
        while (!until() && !stop.IsCancellationRequested) Thread.Sleep(200);
        // This is checked before cancelling, so a timeout reports the service log and not only a
        // cancellation.
        Assert.False(stop.IsCancellationRequested, "timed out; log: " + Place.Log());
        stop.Cancel();
        // GetResult rethrows the task's own exception, and ThrowsAny also accepts subclasses such
        // as TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => run.GetAwaiter().GetResult());
        return scope;
    }

    [Fact]
    public void DeliversOpenedChartsOnceAndMarksUnknownPatientsAsConflicts()
    {
        var device = Cloud.Pair();
        Practice.Patient("p1", "Anna", "Müller", "1980-02-03", saved: DateTime.UtcNow.AddMinutes(-10));
        Practice.Opening("o1", "p1", DateTime.UtcNow.AddMinutes(-5));
        // No patient p9 exists, so this opening becomes the conflict job.
        Practice.Opening("o2", "p9", DateTime.UtcNow.AddMinutes(-4));
        var scope = Run(new ServerConfiguration(Place.Database, device), () => Place.Jobs().Length == 3 && !Place.Jobs().Any(j => j.StartsWith("pending")));
        // The opening and the save of p1 are both done, but the unchanged patient is sent once.
        Assert.Equal(new[] { "conflict:0", "done:0", "done:0" }, Place.Jobs());
        var log = Place.Log();
        Assert.Equal(1, Place.Count(log, "Akte an Mivenia übertragen"));
        Assert.Equal(1, Place.Count(log, "Akte nicht mehr lesbar"));
        var stored = (JsonObject)Assert.Single(Cloud.Patients(device.LocationId))!["patient"]!;
        Assert.Equal("p1", (string)stored["externalPatientId"]!);
        Assert.Equal("Müller", (string)stored["lastName"]!);
        Assert.Equal("1980-02-03", (string)stored["birthDate"]!);
        var status = new ChartQueue().Status(scope);
        Assert.Equal((0L, 1L), (status.Pending, status.Conflicts));
        Assert.NotNull(status.Import);
    }

    [Fact]
    public void ARefusedDeliveryStaysPendingWithOneMoreAttempt()
    {
        // A freshly made device key is unknown to the cloud, which refuses the delivery with
        // status 403.
        var device = Cloud.Pair() with { DeviceKey = ServerConfiguration.NewKey() };
        Practice.Patient("p1", "Anna", "Müller", saved: DateTime.UtcNow.AddHours(-2));
        Practice.Opening("o1", "p1", DateTime.UtcNow.AddMinutes(-5));
        // The job must stay pending after its one failed attempt.
        Run(new ServerConfiguration(Place.Database, device), () => Place.Jobs().SequenceEqual(new[] { "pending:1" }));
        Assert.Contains("Mivenia meldet Status 403", ServerLog.LastError());
        Assert.Empty(Cloud.Patients(device.LocationId));
    }

    [Fact]
    public void APausedConfigurationSendsNothingAndSaysWhy()
    {
        var device = Cloud.Pair();
        Practice.Patient("p1", "Anna", "Müller");
        Practice.Opening("o1", "p1", DateTime.UtcNow.AddMinutes(-5));
        // The test waits on the log because a paused sync queues no jobs at all.
        Run(new ServerConfiguration(Place.Database, device, SyncPaused: true), () => Place.Log().Contains("Abgleich pausiert"));
        Assert.Empty(Place.Jobs());
        Assert.Empty(Cloud.Patients(device.LocationId));
    }
}
