/*
 * Drives the setup window through the Window helper as a person would, against the practice
 * database, the cloud and the service process. Each test first clears the practice tables and
 * Place. It then types into fields, clicks buttons and reads the notice and status lines, checking
 * the saved configuration and the log alongside. WaitForLog polls the log every 100 ms and fails
 * after 30 seconds, showing the whole log.
 */
using Npgsql;
using T2medServer;

public sealed class SetupWindowTests
{
    public SetupWindowTests()
    {
        Practice.Clear();
        Place.Clear();
    }

    private static void WaitForLog(string text)
    {
        for (var waited = 0; !Place.Log().Contains(text); waited += 100)
        {
            Assert.True(waited < 30_000, "not logged: " + text + "\n" + Place.Log());
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void SavingTheDatabaseChecksFieldsAndDatabaseThenStartsTheService()
    {
        using var window = new Window();
        // A blank user name is rejected by the field check before the database is tried.
        window.Type("username", " ");
        window.Click("Datenbank prüfen und speichern");
        Assert.Equal("Bitte Datenbank und DB-Benutzer angeben.", window.Line("notice"));
        window.Type("username", "t2med");
        // With a database name that does not exist, the check fails and nothing is saved.
        window.Type("database", "missing");
        window.Click("Datenbank prüfen und speichern");
        Assert.Equal("Die T2med-Datenbank ist mit diesen Zugangsdaten nicht lesbar.", window.Line("notice"));
        Assert.Null(ServerConfiguration.Load());
        window.Type("database", "t2med");
        window.Click("Datenbank prüfen und speichern");
        Assert.Equal("Datenbank gespeichert.", window.Line("notice"));
        var saved = new NpgsqlConnectionStringBuilder(ServerConfiguration.Load()!.Database);
        // The saved connection string is parsed to check its host, port, database and user.
        Assert.Equal(("127.0.0.1", 16569, "t2med", "t2med"), (saved.Host, saved.Port, saved.Database, saved.Username));
        // Saving also starts the service: the status reports it running at once, and the log
        // confirms the process later.
        Assert.Equal("Läuft", window.Line("serviceStatus"));
        WaitForLog("Windows-Dienstprozess gestartet");
        window.Click("Dienst stoppen");
        Assert.Equal("Gestoppt", window.Line("serviceStatus"));
        WaitForLog("Windows-Dienstprozess wird beendet");
    }
}

public sealed class SetupWindowPairingTests
{
    public SetupWindowPairingTests()
    {
        Practice.Clear();
        Place.Clear();
    }

    [Fact]
    public void ACodeIsMadeForASavedDatabaseAndRedeemedOnceApproved()
    {
        new ServerConfiguration(null, null, SyncPaused: true).Save();
        using (var window = new Window())
        {
            window.Click("Code erzeugen");
            Assert.Equal("Bitte zuerst die Datenbank einrichten.", window.Line("notice"));
            // No fields are typed, so saving relies on the values the window already shows.
            window.Click("Datenbank prüfen und speichern");
            window.Click("Code erzeugen");
            var code = window.Text("code");
            // The code has 32 characters and is saved as the pending pairing code.
            Assert.Equal(32, code.Length);
            Assert.Equal(code, ServerConfiguration.Load()!.PairingCode);
            window.Click("Code prüfen");
            Assert.Equal("Im Mivenia-Webportal liegt noch keine Freigabe für diesen Code vor.", window.Line("notice"));
            // Without an approval, the server stays unpaired.
            Assert.Null(ServerConfiguration.Load()!.Device);
            // The location id is built from the code, so the test can predict it.
            Cloud.Approve(code, "client-1", "praxis-" + code);
            window.Click("Code prüfen");
            Assert.Equal("Mit dem Standort gekoppelt.", window.Line("notice"));
            var paired = ServerConfiguration.Load()!;
            Assert.Equal(("praxis-" + code, null), (paired.Device!.LocationId, paired.PairingCode));
            // Pairing clears both the stored pairing code and the code field.
            Assert.Equal("", window.Text("code"));
            window.Click("Code erzeugen");
            Assert.StartsWith("Dieser Server ist bereits gekoppelt.", window.Line("notice"));
            // A pairing that the cloud no longer confirms (403) allows a new code.
            (paired with { Device = paired.Device with { DeviceKey = "lost" } }).Save();
        }
        // A new window checks the saved pairing again. The cloud refuses the changed key, so a new
        // code is allowed.
        using (var window = new Window())
        {
            window.Click("Code erzeugen");
            Assert.Equal(32, window.Text("code").Length);
        }
    }

    [Fact]
    public void TheServiceButtonsStartAndStopTheServiceProcess()
    {
        new ServerConfiguration(Place.Database, null).Save();
        using var window = new Window();
        Assert.Equal("Gestoppt", window.Line("serviceStatus"));
        window.Click("Dienst starten");
        Assert.Equal(("Dienst gestartet.", "Läuft"), (window.Line("notice"), window.Line("serviceStatus")));
        // A second start only reports that the service already runs. The log later shows one start
        // and one stop.
        window.Click("Dienst starten");
        Assert.Equal("Dienst läuft bereits.", window.Line("notice"));
        window.Click("Dienst stoppen");
        Assert.Equal(("Dienst gestoppt.", "Gestoppt"), (window.Line("notice"), window.Line("serviceStatus")));
        var log = Place.Log();
        Assert.Equal((1, 1), (Place.Count(log, "Windows-Dienstprozess gestartet"), Place.Count(log, "Windows-Dienstprozess wird beendet")));
    }

    [Fact]
    public void OpeningTheLogHandsServerLogToTheDesktopsHandler()
    {
        // A handler first on PATH, in front of the real xdg-open, records what it was handed.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "t2med-open")).FullName;
        var handed = Path.Combine(folder, "handed");
        File.Delete(handed);
        // The script writes to a .part file and then renames it, so the test never reads a
        // half-written file.
        File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{handed}.part' && mv '{handed}.part' '{handed}'\n");
        // File.WriteAllText does not create an executable file, so chmod must run before the
        // handler can be started from PATH.
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "xdg-open"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder puts this handler ahead of the real one. The finally block
        // restores PATH even when the wait fails.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            using var window = new Window();
            window.Click("Protokoll öffnen");
            for (var waited = 0; !File.Exists(handed); waited += 100)
            {
                Assert.True(waited < 30_000, "nothing handed to xdg-open\n" + Place.Log());
                Thread.Sleep(100);
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(ServerLog.FilePath, File.ReadAllText(handed));
        // Handing over the file must not log an error line.
        Assert.DoesNotContain(" FEHLER ", Place.Log());
    }

    [Fact]
    public void TheStatusShowsDatabaseCloudServiceQueueAndLastError()
    {
        var configuration = new ServerConfiguration(Place.Database, Cloud.Pair());
        configuration.Save();
        var queue = new ChartQueue();
        var scope = configuration.GetHistoryScope()!;
        // History starts now. Of the two openings, one is finished as a conflict, which leaves one
        // pending and one conflict.
        queue.GetOrStartHistory(scope, DateTime.UtcNow, false);
        var at = DateTime.UtcNow;
        queue.AcceptHistory(scope, new[] { new SybeRo.T2med.ChartOpening("o1", "p1", at), new SybeRo.T2med.ChartOpening("o2", "p2", at) });
        queue.Finish(queue.Next(scope)!.Key, "conflict");
        ServerLog.Error("Scan fehlgeschlagen");
        using var window = new Window();
        Assert.Equal("Lesbar", window.Line("databaseStatus"));
        Assert.Equal("Verbunden, Standort " + configuration.Device!.LocationId, window.Line("miveniaStatus"));
        Assert.Equal("Gestoppt", window.Line("serviceStatus"));
        Assert.Equal("Aktiv", window.Line("syncStatus"));
        Assert.NotEqual("noch keiner", window.Line("scanStatus"));
        // A conflict alone leaves the import line at "noch keiner".
        Assert.Equal("noch keiner", window.Line("importStatus"));
        Assert.Equal(("1", "1"), (window.Line("pendingStatus"), window.Line("conflictStatus")));
        Assert.Equal("Scan fehlgeschlagen", window.Line("problem"));
        ServerLog.Write("Scan wieder in Ordnung");
        // After the refresh, the problem line shows that the error was cleared.
        window.Click("Status aktualisieren");
        Assert.Equal("keiner", window.Line("problem"));
    }
}
