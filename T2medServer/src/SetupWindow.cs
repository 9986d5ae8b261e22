/*
 * Builds a WinForms dashboard as a two-column table of labels and controls, prefilled from the
 * saved server configuration. Every button runs its action through ExecuteAsync, which disables
 * the table while the action runs and turns exceptions into a notice and a log entry. Actions
 * change settings only through Save, which writes the new configuration record first and then
 * replaces the in-memory copy. StatusAsync refreshes the status lines from a database check, a
 * Mivenia check, the Windows service state, the queue status and the last logged error.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Npgsql;

namespace T2medServer;

/// <summary>Deutsches Dashboard für den Windows-Server. Es ändert niemals die T2med-Datenbank.</summary>
internal sealed class SetupWindow : Form
{
    private readonly TableLayoutPanel layout;
    private readonly NumericUpDown port;
    private readonly TextBox database, username, password, code;
    private readonly StatusLine databaseStatus, miveniaStatus, serviceStatus, syncStatus, scanStatus, importStatus, pendingStatus, conflictStatus, problem, notice;
    /// <summary>
    /// Holds the last saved configuration; each action reads it fresh and replaces it only through
    /// Save.
    /// </summary>
    private ServerConfiguration configuration;

    public SetupWindow()
    {
        layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
        port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 16569 };
        database = new TextBox { Text = "t2med", Width = 420 };
        username = new TextBox { Text = "t2med", Width = 420 };
        password = new TextBox { Width = 420, UseSystemPasswordChar = true };
        code = new TextBox { Width = 420, ReadOnly = true };
        databaseStatus = new StatusLine(); miveniaStatus = new StatusLine(); serviceStatus = new StatusLine();
        syncStatus = new StatusLine(); scanStatus = new StatusLine(); importStatus = new StatusLine(); pendingStatus = new StatusLine(); conflictStatus = new StatusLine(); problem = new StatusLine(); notice = new StatusLine();
        var version = typeof(SetupWindow).Assembly.GetName().Version!.ToString(3);
        Text = $"Mivenia T2med Server · Version {version}";
        ClientSize = new Size(780, 1040);
        MinimumSize = new Size(720, 680);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Runs on Load, after the table has laid out its controls and the window handle exists, so
        // control bottoms and the screen are known.
        Load += (_, _) => FitToContent();
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(layout);
        // With no stored configuration, an empty record is used so the window still opens and
        // every field keeps its default.
        configuration = ServerConfiguration.Load() ?? new ServerConfiguration(null, null, null, null, false, null);
        if (configuration.Database is not null)
        {
            var builder = new NpgsqlConnectionStringBuilder(configuration.Database);
            // A stored connection string overrides the defaults; a missing username keeps the
            // current text, while a missing database or password becomes empty.
            port.Value = builder.Port; database.Text = builder.Database ?? ""; username.Text = builder.Username ?? username.Text; password.Text = builder.Password ?? "";
        }
        code.Text = configuration.PairingCode ?? "";
        AddSection("Datenbank");
        Add("PostgreSQL-Port", port);
        Add("Datenbank", database);
        Add("DB-Benutzer", username);
        Add("DB-Passwort", password);
        Add("", Buttons(("Datenbank prüfen und speichern", SaveDatabaseAsync)));
        AddSection("Kopplung");
        Add("Mivenia-Einmalcode", code);
        Add("", Buttons(("Code erzeugen", NewCodeAsync), ("Code prüfen", CheckPairingAsync)));
        Add("", Buttons(("Kopplung lösen", DetachAsync), ("Abgleich starten", StartSyncAsync)));
        AddSection("Betrieb");
        Add("Windows-Dienst", ServiceLine());
        Add("Abgleich", syncStatus);
        Add("Datenbank", databaseStatus);
        Add("Mivenia", miveniaStatus);
        Add("Aufrufhistorie gelesen bis", scanStatus);
        Add("Letzter Einzelabgleich", importStatus);
        Add("Ausstehend", pendingStatus);
        Add("Zuordnung prüfen", conflictStatus);
        Add("Letzter Fehler", problem);
        Add("", notice);
        // The notice row stays hidden until the first call to Notice.
        notice.Visible = false;
        Add("", Buttons(("Status aktualisieren", StatusAsync), ("Protokoll öffnen", OpenLogAsync)));
        // The first status refresh waits for Shown so the window is visible during the checks, and
        // it goes through ExecuteAsync so the table is disabled meanwhile.
        Shown += async (_, _) => await ExecuteAsync(StatusAsync);
    }

    /// <summary>Passt das Fenster bei hoher Windows-Textskalierung innerhalb des Arbeitsbereichs an den Inhalt an.</summary>
    private void FitToContent()
    {
        // Finds the lowest control edge plus its margin and the table padding; chrome is the title
        // bar and borders. With content 1200, chrome 40 and a working area 1400 high, wanted is
        // 1248, which exceeds a height of 1080, so the window grows and its top moves 76 down from
        // the area top.
        var contentBottom = 0;
        foreach (Control control in layout.Controls)
            contentBottom = Math.Max(contentBottom, control.Bottom + control.Margin.Bottom);
        contentBottom += layout.Padding.Bottom;
        var chrome = Height - ClientSize.Height;
        var area = Screen.FromHandle(Handle).WorkingArea;
        var wanted = Math.Min(contentBottom + chrome + 8, area.Height - 16);
        // The window only ever grows here, capped at the working area minus 16.
        if (wanted <= Height) return;
        Height = wanted;
        Left = area.Left + Math.Max(0, (area.Width - Width) / 2);
        Top = area.Top + Math.Max(0, (area.Height - Height) / 2);
    }

    private Control ServiceLine()
    {
        // Puts the service status line and its start and stop buttons on one row; both buttons
        // also run through ExecuteAsync.
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        panel.Controls.Add(serviceStatus);
        foreach (var (title, action) in new (string, Func<Task>)[] { ("Dienst starten", StartServiceButtonAsync), ("Dienst stoppen", StopServiceButtonAsync) })
        {
            var button = new Button { Text = title, AutoSize = true, Margin = new Padding(12, 0, 0, 0) };
            button.Click += async (_, _) => await ExecuteAsync(action);
            panel.Controls.Add(button);
        }
        return panel;
    }

    private void AddSection(string title)
    {
        // RowCount++ returns the old count, which becomes the index of the new row.
        var row = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var label = new Label { Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 16, 3, 4) };
        layout.Controls.Add(label, 0, row);
        layout.SetColumnSpan(label, 2);
    }

    private void Add(string title, Control control)
    {
        var row = layout.RowCount++;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Rows with an empty title hold button bars or the notice under the field column.
        layout.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new Padding(3, 7, 10, 3) }, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    private Control Buttons(params (string Text, Func<Task> Action)[] actions)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        foreach (var item in actions)
        {
            var button = new Button { Text = item.Text, AutoSize = true };
            button.Click += async (_, _) => await ExecuteAsync(item.Action);
            panel.Controls.Add(button);
        }
        return panel;
    }

    private async Task ExecuteAsync(Func<Task> action)
    {
        // Disabling the table blocks a second action from starting while this one awaits.
        layout.Enabled = false;
        try { await action(); }
        catch (NpgsqlException) { Notice(false, "Die T2med-Datenbank ist mit diesen Zugangsdaten nicht lesbar."); ServerLog.Error("Datenbank nicht lesbar"); }
        catch (InvalidOperationException ex) { Notice(false, ex.Message); ServerLog.Error(ex.Message); }
        catch (Exception ex) { Notice(false, "Aktion fehlgeschlagen. Bitte Installation und Verbindung prüfen."); ServerLog.Error($"{ex.GetType().Name}: {ex.Message}"); }
        finally { layout.Enabled = true; }
    }

    private async Task SaveDatabaseAsync()
    {
        // Thrown as InvalidOperationException so ExecuteAsync shows the text as it stands.
        if (username.Text.Trim().Length == 0 || database.Text.Trim().Length == 0) throw new InvalidOperationException("Bitte Datenbank und DB-Benutzer angeben.");
        // The host is fixed to the local machine; only the password is not trimmed.
        var connection = new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = (int)port.Value, Database = database.Text.Trim(), Username = username.Text.Trim(), Password = password.Text }.ConnectionString;
        // The check runs off the UI thread, and if it throws nothing is saved.
        await Task.Run(() => CheckDatabase(connection));
        Save(configuration with { Database = connection }); ServerLog.Write($"Datenbank gespeichert, Port {port.Value}, Datenbank {database.Text.Trim()}");
        // The service is started only when syncing is not paused.
        if (!configuration.SyncPaused) await StartServiceAsync();
        Notice(true, "Datenbank gespeichert."); await StatusAsync();
    }

    private async Task NewCodeAsync()
    {
        if (configuration.Database is null) throw new InvalidOperationException("Bitte zuerst die Datenbank einrichten.");
        // With a device already stored, a successful Mivenia check throws before a new code is
        // made.
        if (configuration.Device is { } existingDevice)
        {
            // A confirmed existing pairing blocks a new code. Only a 403 from Mivenia counts as a
            // lost pairing and lets a new code be made. Other errors reach ExecuteAsync.
            try { await Mivenia.CheckAsync(existingDevice); throw new InvalidOperationException("Dieser Server ist bereits gekoppelt. Für einen Standortwechsel zuerst „Kopplung lösen“ wählen."); }
            catch (MiveniaConnectionException ex) when (ex.Status == System.Net.HttpStatusCode.Forbidden) { }
        }
        // The code shown is the first 32 characters of the key's hash. Code and key are saved
        // together so a later pairing check can redeem them; any existing device entry stays in
        // place.
        var key = ServerConfiguration.NewKey(32);
        Save(configuration with { PairingCode = ServerConfiguration.Hash(key)[..32], PairingKey = key });
        code.Text = configuration.PairingCode; ServerLog.Write("Einmalcode erzeugt"); Notice(null, "Den Einmalcode im Mivenia-Webportal beim Standort bestätigen und anschließend hier den Code prüfen.");
    }

    private async Task CheckPairingAsync()
    {
        if (configuration.PairingCode is null || configuration.PairingKey is null) throw new InvalidOperationException("Bitte zuerst einen Einmalcode erzeugen.");
        // The stored device, if any, is passed along, and a null result means the code has not
        // been approved yet; in that case nothing is saved.
        var device = await Mivenia.RedeemAsync(configuration.PairingCode, configuration.PairingKey, configuration.Device);
        if (device is null) { ServerLog.Write("Code noch nicht freigegeben"); Notice(null, "Im Mivenia-Webportal liegt noch keine Freigabe für diesen Code vor."); return; }
        // Pairing replaces the device and clears code and key, so a second check asks for a new
        // code.
        Save(configuration with { Device = device, PairingCode = null, PairingKey = null }); code.Clear(); ServerLog.Write($"Mit Standort {device.LocationId} gekoppelt"); Notice(true, "Mit dem Standort gekoppelt."); await StatusAsync();
    }

    private async Task DetachAsync()
    {
        if (configuration.Device is null) throw new InvalidOperationException("Der Server hat derzeit keine lokale Mivenia-Kopplung.");
        // Cancelling returns before anything changes.
        if (MessageBox.Show(this, "Die lokale Kopplung wird gelöst und der Abgleich pausiert. Anschließend kannst du einen anderen Mivenia-Standort koppeln.", "Mivenia-Standort wechseln", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // The service must be stopped before the pairing is dropped. If it has not stopped within
        // 55 seconds, WaitForStatus throws and the detached configuration is not saved.
        await Task.Run(() => { using var controller = new ServiceController(ServerConfiguration.ServiceName); if (controller.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)) controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(55)); });
        Save(configuration.DetachForSiteChange()); ServerLog.Write("Kopplung gelöst, Abgleich pausiert");
        // The message depends on whether the detached configuration still holds a pairing code.
        Notice(null, configuration.PairingCode is null ? "Kopplung gelöst. Erzeuge einen Einmalcode für den neuen Standort. Der Abgleich ist pausiert." : "Kopplung gelöst. Der vorhandene Einmalcode kann am neuen Standort bestätigt werden. Der Abgleich ist pausiert.");
        await StatusAsync();
    }

    private async Task StartSyncAsync()
    {
        var device = configuration.Device ?? throw new InvalidOperationException("Bitte zuerst den Mivenia-Standort koppeln.");
        var connection = configuration.Database ?? throw new InvalidOperationException("Bitte zuerst die T2med-Datenbank einrichten.");
        // Only a paused sync asks for confirmation, with No as the default, and rechecks database
        // and Mivenia first; otherwise the service is simply made to run.
        if (configuration.SyncPaused)
        {
            var database = new NpgsqlConnectionStringBuilder(connection);
            if (MessageBox.Show(this, $"Stammdaten aus der T2med-Datenbank „{database.Database}“ an den Mivenia-Standort „{device.LocationId}“ übertragen?", "Abgleich für diesen Standort starten", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            await Task.Run(() => CheckDatabase(connection));
            await Mivenia.CheckAsync(device);
        }
        await StartServiceAsync();
        // The pause flag is cleared only after the service reached Running.
        if (configuration.SyncPaused) { Save(configuration with { SyncPaused = false }); ServerLog.Write("Abgleich gestartet"); }
        Notice(true, "Abgleich läuft."); await StatusAsync();
    }

    /// <summary>
    /// StartServiceAsync reports true only when it had to start a stopped service.
    /// </summary>
    private async Task StartServiceButtonAsync() { var started = await StartServiceAsync(); ServerLog.Write(started ? "Windows-Dienst gestartet" : "Windows-Dienst läuft bereits"); Notice(true, started ? "Dienst gestartet." : "Dienst läuft bereits."); await StatusAsync(); }
    /// <summary>
    /// Uses the same stop-and-wait sequence as detaching but leaves the configuration unchanged.
    /// </summary>
    private async Task StopServiceButtonAsync() { await Task.Run(() => { using var controller = new ServiceController(ServerConfiguration.ServiceName); if (controller.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)) controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(55)); }); ServerLog.Write("Windows-Dienst gestoppt"); Notice(null, "Dienst gestoppt."); await StatusAsync(); }
    /// <summary>
    /// Writing the log entry first also creates the file if it is missing, before the shell opens
    /// it with its associated program.
    /// </summary>
    private Task OpenLogAsync() { ServerLog.Write("Protokoll geöffnet"); Process.Start(new ProcessStartInfo(ServerLog.FilePath) { UseShellExecute = true }); return Task.CompletedTask; }

    /// <summary>
    /// Start is sent only from Stopped; any other state just waits for Running, and WaitForStatus
    /// throws after 20 seconds.
    /// </summary>
    private static Task<bool> StartServiceAsync() => Task.Run(() =>
    {
        using var controller = new ServiceController(ServerConfiguration.ServiceName);
        var wasStopped = controller.Status == ServiceControllerStatus.Stopped;
        if (wasStopped) controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        return wasStopped;
    });

    private static void CheckDatabase(string connection)
    {
        var patients = ServerConfiguration.OpenDatabase(connection);
        // Any exception from these calls reaches the caller, which treats it as an unreadable
        // database.
        patients.VerifyReadOnly(); patients.CheckOpeningHistory();
    }

    private async Task StatusAsync()
    {
        var localDatabase = configuration.Database;
        // Each check catches its own failure so the other status lines are still filled in.
        if (localDatabase is not null)
            try { await Task.Run(() => CheckDatabase(localDatabase)); databaseStatus.Set(true, "Lesbar"); } catch (Exception) { databaseStatus.Set(false, "Nicht lesbar"); }
        else databaseStatus.Set(null, "Noch nicht eingerichtet");
        if (configuration.Device is { } cloudDevice)
        {
            try { await Mivenia.CheckAsync(cloudDevice); miveniaStatus.Set(true, $"Verbunden, Standort {cloudDevice.LocationId}"); } catch (Exception) { miveniaStatus.Set(false, "Verbindung nicht bestätigt"); }
        }
        else miveniaStatus.Set(null, "Noch nicht gekoppelt");
        try
        {
            using var controller = new ServiceController(ServerConfiguration.ServiceName);
            // Running shows as good, Stopped as bad, and pending states as neutral;
            // InvalidOperationException from the controller means the service is not installed.
            serviceStatus.Set(controller.Status == ServiceControllerStatus.Running ? true : controller.Status == ServiceControllerStatus.Stopped ? false : null, ServiceText(controller.Status));
        }
        catch (InvalidOperationException) { serviceStatus.Set(false, "Nicht installiert"); }
        // Paused wins over pairing: paused is bad, paired and not paused is good, and unpaired is
        // neutral.
        syncStatus.Set(configuration.SyncPaused ? false : configuration.Device is not null ? true : null, configuration.SyncPaused ? "Pausiert" : configuration.Device is null ? "Noch nicht freigegeben" : "Aktiv");
        var queue = new ChartQueue(null);
        // Queue status and the last error are not caught here, so their failures reach
        // ExecuteAsync.
        var status = queue.Status(configuration.GetHistoryScope());
        scanStatus.Set(status.Scan is not null ? true : null, status.Scan?.ToLocalTime().ToString("g") ?? "noch keiner");
        importStatus.Set(status.Import is not null ? true : null, status.Import?.ToLocalTime().ToString("g") ?? "noch keiner");
        // A pending count of zero is good and any other count is neutral, while any conflict
        // counts as bad.
        pendingStatus.Set(status.Pending == 0 ? true : null, status.Pending.ToString());
        conflictStatus.Set(status.Conflicts == 0, status.Conflicts.ToString());
        var lastError = ServerLog.LastError(); problem.Set(string.IsNullOrWhiteSpace(lastError), string.IsNullOrWhiteSpace(lastError) ? "keiner" : lastError);
    }

    /// <summary>
    /// States without a German text, such as Paused, show their enum name.
    /// </summary>
    private static string ServiceText(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Running => "Läuft",
        ServiceControllerStatus.Stopped => "Gestoppt",
        ServiceControllerStatus.StartPending => "Startet",
        ServiceControllerStatus.StopPending => "Wird beendet",
        _ => status.ToString(),
    };

    private void Notice(bool? ok, string message) { notice.Set(ok, message); notice.Visible = true; }
    /// <summary>
    /// Writing first means a failed save leaves both the stored file and the in-memory
    /// configuration unchanged.
    /// </summary>
    private void Save(ServerConfiguration next) { next.Save(); configuration = next; }
}
