/*
 * Runs the service's polling loop, which ends only when the token is cancelled. Each second it
 * reloads the settings file. When the server is paired, unpaused and has a database, it scans the
 * local database's chart-opening and chart-save history into the ChartQueue and delivers at most
 * one queued job to the remote service. The queue keeps the state that carries across passes:
 * history checkpoints per scope, pending jobs, and digests of records already sent. Scan, delivery
 * and configuration errors are logged and retried on later passes rather than ending the loop.
 */
using System.Text.Json.Nodes;
using SybeRo.T2med;

namespace T2medServer;

internal sealed class ServerHost
{
    // Times come from PostgreSQL and are compared with an overlap. This avoids
    // relying on this computer's clock and prevents a gap at the scan boundary.
    private static readonly TimeSpan HistoryOverlap = TimeSpan.FromMinutes(5);
    private const int HistoryPageSize = 100;
    private readonly ChartQueue queue = new(null);

    public async Task RunAsync(CancellationToken token)
    {
        // MinValue makes the first pass scan and deliver at once.
        var nextRead = DateTimeOffset.MinValue;
        var nextDelivery = DateTimeOffset.MinValue;
        var nextPrune = DateTimeOffset.MinValue;
        var nextHeartbeat = DateTimeOffset.MinValue;
        string? currentScope = null;
        string? idleReason = null;
        bool scanFailed = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Reloading on every pass lets changes written to the settings file, such as
                // pausing or re-pairing, take effect within about a second without a restart.
                var configuration = ServerConfiguration.Load();
                var scope = configuration?.GetHistoryScope();
                if (scope != null && configuration != null && !configuration.SyncPaused
                    && configuration.Device is { } device && configuration.Database is { } connection)
                {
                    idleReason = null;
                    // The scope changes when the device, location, database port or name, or
                    // history generation changes. Resetting both timers makes the new scope scan
                    // and deliver immediately.
                    if (scope != currentScope)
                    {
                        currentScope = scope;
                        nextDelivery = nextRead = DateTimeOffset.MinValue;
                        ServerLog.Write("Abgleich für Standort " + device.LocationId + " aktiv");
                    }
                    var database = ServerConfiguration.OpenDatabase(connection);

                    if (DateTimeOffset.UtcNow >= nextRead)
                    {
                        try
                        {
                            // Legacy migration is requested only while no history generation has
                            // been set.
                            var (historyCount, savedCount) = ScanHistory(database, scope, configuration.HistoryGeneration == null, token);
                            // Pruning runs only after a successful scan, and at most once an hour.
                            if (DateTimeOffset.UtcNow >= nextPrune)
                            {
                                queue.Prune();
                                nextPrune = DateTimeOffset.UtcNow.AddHours(1);
                            }
                            if (historyCount + savedCount > 0)
                                ServerLog.Write($"Neue Ereignisse: {historyCount} Aufrufe, {savedCount} Speicherungen");
                            else if (DateTimeOffset.UtcNow >= nextHeartbeat)
                            {
                                // No patient data: only proof that the service is alive.
                                ServerLog.Write("Dienst läuft, keine neuen Ereignisse");
                                nextHeartbeat = DateTimeOffset.UtcNow.AddMinutes(30);
                            }
                            if (scanFailed) { ServerLog.Write("Scan wieder in Ordnung"); scanFailed = false; }
                        }
                        catch (Exception exception) when (!token.IsCancellationRequested)
                        {
                            scanFailed = true; ServerLog.Error(exception.GetType().Name + ": " + exception.Message);
                        }
                        // Set after success and failure alike, so a failing scan is retried every
                        // 15 s rather than every second.
                        nextRead = DateTimeOffset.UtcNow.AddSeconds(15);
                    }

                    // At most one job is taken per pass.
                    if (DateTimeOffset.UtcNow >= nextDelivery && queue.Next(scope) is { } job)
                    {
                        try
                        {
                            var patient = ReadPatient(database, job.Target);
                            bool imported = patient != null && await ImportAsync(device, patient, job.Key, token);
                            // An unreadable record and an ambiguous or rejected import are both
                            // closed as "conflict" with the attempt count reset, so they are not
                            // retried here.
                            queue.Finish(job.Key, imported ? "done" : "conflict", 0);
                            if (patient == null) ServerLog.Write("Akte nicht mehr lesbar, Zuordnung offen");
                            else if (!imported) ServerLog.Write("Akte nicht eindeutig zugeordnet");
                            // Skips the one-second delay, so queued jobs are delivered back to
                            // back while the read timer is still checked on each pass.
                            continue;
                        }
                        catch (Exception exception) when (!token.IsCancellationRequested)
                        {
                            // A thrown error puts the job back to pending with one more attempt
                            // and holds all delivery for 10 s, while scanning continues.
                            queue.Finish(job.Key, "pending", job.Attempts + 1);
                            nextDelivery = DateTimeOffset.UtcNow.AddSeconds(10);
                            ServerLog.Error(exception.GetType().Name + ": " + exception.Message);
                        }
                    }
                }
                else if (configuration != null)
                {
                    // The checks run in order: a pause wins, then a missing pairing, and otherwise
                    // the missing database. Logging only on a change writes one line per idle
                    // state instead of one per second.
                    var reason = configuration.SyncPaused ? "Abgleich pausiert"
                        : configuration.Device == null ? "Noch nicht mit Mivenia gekoppelt"
                        : "Keine T2med-Datenbank eingerichtet";
                    if (idleReason != reason)
                    {
                        idleReason = reason;
                        ServerLog.Write(reason);
                    }
                }
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                ServerLog.Error(exception.GetType().Name + ": " + exception.Message);
            }
            // On stop this throws outside the try block, which ends RunAsync.
            await Task.Delay(1_000, token);
        }
    }

    private (int OpeningCount, int SavingCount) ScanHistory(LocalPatients database, string scope, bool migrateLegacy, CancellationToken token)
    {
        // The database clock gives the upper bound for both scans, so this computer's clock plays
        // no part in it.
        var now = database.CheckOpeningHistory();
        var checkpoint = queue.GetOrStartHistory(scope, now, migrateLegacy);
        // Example: scanned through 10:00 gives a cutoff of 09:55; with Since at 09:58 the scan
        // starts at 09:58, because it never starts before Since.
        var cutoff = checkpoint.ScannedThrough - HistoryOverlap;
        var after = new DateTime(Math.Max(checkpoint.Since.Ticks, cutoff.Ticks), DateTimeKind.Utc);

        ChartOpening? historyPosition = null;
        int total = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Keyset paging: each page continues after the last row of the previous one. A page
            // shorter than 100 ends the scan; exactly 100 costs one more read, which may come back
            // empty.
            var page = database.ReadOpeningHistory(after, now, historyPosition, HistoryPageSize);
            if (page.Count == 0) break;
            total += queue.AcceptHistory(scope, page);
            if (page.Count < HistoryPageSize) break;
            historyPosition = page[^1];
        }
        // The checkpoint advances only after every page was read, so a cancel or error makes the
        // next pass rescan the same range.
        queue.MarkScanned(scope, now);

        // Saves are scanned from their own checkpoint, with the same overlap.
        var savedAfter = queue.SavedFrom(scope, HistoryOverlap);
        ChartOpening? savedPosition = null;
        int saved = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var page = database.ReadSavedPatients(savedAfter, now, savedPosition, HistoryPageSize);
            if (page.Count == 0) break;
            saved += queue.AcceptHistory(scope, page);
            if (page.Count < HistoryPageSize) break;
            savedPosition = page[^1];
        }
        queue.MarkSaved(scope, now);
        return (total, saved);
    }

    private static JsonObject? ReadPatient(LocalPatients database, ChartTarget target)
    {
        if (!string.IsNullOrWhiteSpace(target.PatientId))
        {
            // A known id is authoritative: a 404 returns null without trying a name match, and
            // other errors propagate, so the job returns to pending.
            try { return database.Get(target.PatientId); }
            catch (FhirException exception) when (exception.Status == 404) { return null; }
        }
        // A name match needs both names and an ISO date; for example "1980-02-30" fails to parse
        // and returns null.
        if (string.IsNullOrWhiteSpace(target.FirstName)
            || string.IsNullOrWhiteSpace(target.LastName)
            || !DateOnly.TryParseExact(target.BirthDate, "yyyy-MM-dd", out var birthDate))
            return null;
        var matches = database.MatchChart(target.FirstName.Trim(), target.LastName.Trim(), birthDate);
        // Zero or several matches give null, so an ambiguous chart is never guessed.
        return matches.Count == 1 ? matches[0] : null;
    }

    private async Task<bool> ImportAsync(CloudDevice device, JsonObject row, string eventId, CancellationToken token)
    {
        // A missing patientId throws here, which sends the job back to pending.
        var id = row["patientId"]!.GetValue<string>();
        // The key combines device and patient, so the same patient is tracked separately for each
        // device.
        var key = ServerConfiguration.Hash(device.DeviceId + ":" + id);
        // The suffix keeps this digest from ever equalling a plain PatientSync digest.
        var digest = PatientSync.Digest(row) + "|stamm";
        // An unchanged record that was sent before counts as imported without a network call.
        if (queue.HasSynced(key, digest)) return true;

        var response = await Mivenia.ImportAsync(device, row, eventId, token);
        // Exactly one patient is sent, so any count other than 1 is treated as not imported, and
        // nothing is recorded.
        if (response.GetProperty("imported").GetInt32() != 1) return false;
        queue.RecordSync(key, digest);
        ServerLog.Write("Akte an Mivenia übertragen");
        return true;
    }
}
