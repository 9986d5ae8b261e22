/*
 * Reads patient master data and chart-history timestamps from a local PostgreSQL database through
 * Npgsql. Each database call opens its own connection, starts a transaction that is set to READ
 * ONLY before any query runs, and disposes both when it finishes. Search, Get and MatchChart share
 * one SELECT projection that merges each patient row with its person row. Read turns every result
 * row into JSON through ToPatient. Create, Update and Delete throw 403 and never reach the
 * database.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Npgsql;

namespace SybeRo.T2med;

/// <summary>
/// Liest den Patientenstamm direkt aus der lokalen T2med-PostgreSQL-Datenbank.
/// Es wird nur lesend auf PostgreSQL zugegriffen; T2med
/// selbst wird nie berührt.
/// </summary>
public sealed class LocalPatients : IPatientSource
{
    /// <summary>
    /// Npgsql reads both timeouts in seconds, so connecting may take up to 3 seconds and each
    /// command up to 15. The parameterless constructor and TryOpen use this constant; other
    /// instances can be given another string.
    /// </summary>
    public const string ConnectionString =
        "Host=127.0.0.1;Port=16569;Username=t2med;Database=t2med;Timeout=3;Command Timeout=15;Ssl Mode=Disable";

    /// <summary>
    /// The field is static, so once set it replaces the probe for every later Open call in the
    /// process until it is reset to null.
    /// </summary>
    public static Func<IPatientSource>? OpenOverride;

    /// <summary>
    /// Text columns take the trimmed patient value and fall back to the person row only when it is
    /// blank, because NULLIF turns '' into NULL for COALESCE to skip. For example, a patient first
    /// name of "  " becomes NULL and the person's first name is used. Birth date and gender fall
    /// back only on NULL. Phone, mobile and email each take the first linked entry by link order.
    /// The text ends at the join with no WHERE or ORDER BY, so callers can append their own clauses
    /// or wrap it as a subquery.
    /// </summary>
    private const string Select = """
        SELECT p.objectid,
               COALESCE(NULLIF(btrim(p.namensdaten_vorname), ''), NULLIF(btrim(s.namensdaten_vorname), '')) AS first_name,
               COALESCE(NULLIF(btrim(p.namensdaten_nachname), ''), NULLIF(btrim(s.namensdaten_nachname), '')) AS last_name,
               COALESCE(p.geburtsdaten_datum_normalizeddate, s.geburtsdaten_datum_normalizeddate) AS birth_date,
               COALESCE(NULLIF(btrim(p.anschrift_strasse), ''), NULLIF(btrim(s.anschrift_strasse), '')) AS street_name,
               COALESCE(NULLIF(btrim(p.anschrift_hausnummer), ''), NULLIF(btrim(s.anschrift_hausnummer), '')) AS house_number,
               COALESCE(NULLIF(btrim(p.anschrift_plz), ''), NULLIF(btrim(s.anschrift_plz), '')) AS postal_code,
               COALESCE(NULLIF(btrim(p.anschrift_ort), ''), NULLIF(btrim(s.anschrift_ort), '')) AS city,
               COALESCE(NULLIF(btrim(p.anschrift_land_kennzeichen), ''), NULLIF(btrim(s.anschrift_land_kennzeichen), '')) AS country,
               COALESCE(p.geschlecht, s.geschlecht) AS gender_code,
               COALESCE(NULLIF(btrim(p.namensdaten_anrede), ''), NULLIF(btrim(s.namensdaten_anrede), '')) AS salutation,
               COALESCE(NULLIF(btrim(p.namensdaten_titel), ''), NULLIF(btrim(s.namensdaten_titel), '')) AS title,
               COALESCE(NULLIF(btrim(p.geburtsdaten_name), ''), NULLIF(btrim(s.geburtsdaten_name), '')) AS birth_name,
               (SELECT btrim(concat_ws(' ',
                    NULLIF(btrim(a.namensdaten_titel), ''),
                    NULLIF(btrim(a.namensdaten_vorname), ''),
                    NULLIF(btrim(a.namensdaten_nachname), '')))
                  FROM aps.arzt a
                  WHERE a.objectid = p.hausarzt_objectid) AS family_doctor,
               p.benachrichtigungerlaubt AS notify_allowed,
               p.revision,
               (SELECT t.nummer FROM aps.patient_telefonnummer link
                  JOIN aps.telefonnummer t ON t.objectid = link.telefonnummern_objectid
                  WHERE link.patient_objectid = p.objectid AND t.typ = 1
                  ORDER BY link.telefonnummern_order LIMIT 1) AS phone,
               (SELECT t.nummer FROM aps.patient_telefonnummer link
                  JOIN aps.telefonnummer t ON t.objectid = link.telefonnummern_objectid
                  WHERE link.patient_objectid = p.objectid AND t.typ = 2
                  ORDER BY link.telefonnummern_order LIMIT 1) AS mobile,
               (SELECT e.emailadresse FROM aps.patient_emailadresse link
                  JOIN aps.emailadresse e ON e.objectid = link.emailadressen_objectid
                  WHERE link.patient_objectid = p.objectid AND e.kategorie = 'Privat'
                  ORDER BY link.emailadressen_order LIMIT 1) AS email
        FROM aps.patient p
        LEFT JOIN aps.person s ON s.objectid = p.objectid
        """;

    public bool Demo => false;
    public string BaseUrl => "postgres://127.0.0.1:16569/t2med";

    public LocalPatients() : this(ConnectionString)
    {
    }

    public LocalPatients(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Returns the local patient source when PostgreSQL is reachable.
    /// Tests may install an override so they never depend on t2med.
    /// </summary>
    public static IPatientSource Open() =>
        OpenOverride is { } open ? open() : TryOpen();

    /// <summary>
    /// A null client gives null BaseUrl, and null == true is false, so null is never local.
    /// </summary>
    public static bool IsLocal(IPatientSource client) =>
        client is LocalPatients || client?.BaseUrl?.StartsWith("postgres://", StringComparison.Ordinal) == true;

    /// <summary>
    /// Probes PostgreSQL with a short timeout; returns null when the server
    /// is unreachable or the probe query fails.
    /// </summary>
    public static LocalPatients? TryOpen()
    {
        // The probe runs inside a read-only transaction, so a server that refuses SET TRANSACTION
        // READ ONLY also counts as unavailable. Only Npgsql, timeout and invalid-operation errors
        // map to null; any other exception propagates. The probe connection is disposed, and the
        // returned instance opens fresh connections later.
        try
        {
            using var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            using var transaction = BeginReadOnly(connection);
            using var probe = new NpgsqlCommand("SELECT 1", connection, transaction);
            probe.ExecuteScalar();
            return new LocalPatients();
        }
        catch (Exception exception) when (exception is NpgsqlException or TimeoutException or InvalidOperationException)
        {
            return null;
        }
    }

    public JsonObject Search(string family, string given, string birthdate, bool context)
    {
        // Context searches return an empty page without touching the database.
        if (context)
        {
            return new JsonObject
            {
                ["items"] = new JsonArray(),
                ["total"] = 0,
                ["hasMore"] = false,
            };
        }
        // Null filters become empty strings, and an empty filter adds no condition in Query.
        family = (family ?? "").Trim();
        given = (given ?? "").Trim();
        birthdate = (birthdate ?? "").Trim();
        // The date must match yyyy-MM-dd exactly; for example, "2020-2-3" fails and gives a 400
        // error. Because of this check, ParseExact in Query cannot throw.
        if (birthdate.Length > 0 && !DateOnly.TryParseExact(birthdate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new FhirException("Ungültiges Geburtsdatum.", 400);
        }
        // The query asks for one row more than the 2000-row cap to find out whether more rows
        // exist. If 2001 rows come back, hasMore is true and the extra row is dropped, so total is
        // 2000. Total counts the returned items, not every match.
        var rows = Query(family, given, birthdate, limit: 2001);
        var hasMore = rows.Count > 2000;
        if (hasMore)
        {
            rows.RemoveAt(rows.Count - 1);
        }
        var entries = new JsonArray();
        foreach (var row in rows)
        {
            entries.Add(row);
        }
        return new JsonObject
        {
            ["items"] = entries,
            ["total"] = entries.Count,
            ["hasMore"] = hasMore,
        };
    }

    public JsonObject Get(string id)
    {
        id = (id ?? "").Trim();
        // Blank ids and ids longer than 64 characters are reported as not found without running a
        // query.
        if (id.Length == 0 || id.Length > 64)
        {
            throw new FhirException("Patient nicht gefunden.", 404);
        }
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        // LIMIT 1 keeps only the first row even if the person join were to yield more than one.
        using var command = new NpgsqlCommand(Select + " WHERE p.objectid = @id LIMIT 1",
            connection, transaction);
        command.Parameters.AddWithValue("id", id);
        using var reader = command.ExecuteReader();
        // A missing row gives the same 404 as a malformed id.
        if (!reader.Read())
        {
            throw new FhirException("Patient nicht gefunden.", 404);
        }
        return Read(reader);
    }

    /// <summary>
    /// All three write paths fail with 403 before any connection is opened.
    /// </summary>
    public JsonObject Create(JsonObject fields) => RefuseWrite();
    public JsonObject Update(string id, JsonObject fields) => RefuseWrite();
    public JsonObject Delete(string id, string version) => RefuseWrite();

    /// <summary>
    /// The JsonObject return type only lets the write methods use it as an expression body; it
    /// always throws.
    /// </summary>
    private static JsonObject RefuseWrite() =>
        throw new FhirException("Schreiben über die lokale T2med-Datenbank ist nicht freigeschaltet.", 403);

    /// <summary>
    /// Each non-empty filter adds one condition, and the conditions are combined with AND. A name
    /// filter matches when either the patient or the person column contains the text, ignoring
    /// case.
    /// </summary>
    private List<JsonObject> Query(string family, string given, string birthdate, int limit)
    {
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand { Connection = connection, Transaction = transaction };
        var conditions = new List<string>();
        if (family.Length > 0)
        {
            // ESCAPE '\' makes the backslashes that Contains adds mark literal % and _ characters.
            // COALESCE to '' keeps NULL names from making the OR itself NULL.
            conditions.Add("(COALESCE(p.namensdaten_nachname, '') ILIKE @family ESCAPE '\\' OR COALESCE(s.namensdaten_nachname, '') ILIKE @family ESCAPE '\\')");
            command.Parameters.AddWithValue("family", Contains(family));
        }
        if (given.Length > 0)
        {
            conditions.Add("(COALESCE(p.namensdaten_vorname, '') ILIKE @given ESCAPE '\\' OR COALESCE(s.namensdaten_vorname, '') ILIKE @given ESCAPE '\\')");
            command.Parameters.AddWithValue("given", Contains(given));
        }
        if (birthdate.Length > 0)
        {
            // This compares the same merged birth date that the projection returns as birth_date.
            conditions.Add("COALESCE(p.geburtsdaten_datum_normalizeddate, s.geburtsdaten_datum_normalizeddate) = @birth");
            command.Parameters.AddWithValue("birth", DateOnly.ParseExact(birthdate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None));
        }
        // With no conditions every patient qualifies, bounded only by the limit. The sort uses the
        // names as read, from the patient or its person row; objectid ends it so equal names still
        // page in a stable order.
        command.CommandText = Select
            + (conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions))
            + " ORDER BY last_name, first_name, p.objectid LIMIT @limit";
        // The limit is sent as a parameter, not put into the SQL text.
        command.Parameters.AddWithValue("limit", limit);
        var result = new List<JsonObject>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(Read(reader));
        }
        return result;
    }

    /// <summary>
    /// If Open fails, the connection is disposed before the exception is rethrown. On success the
    /// caller owns the connection and must dispose it.
    /// </summary>
    private NpgsqlConnection OpenConnection()
    {
        var connection = new NpgsqlConnection(_connectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// PostgreSQL accepts SET TRANSACTION only before the transaction's first query, so every
    /// caller calls this right after opening and before building its own command. If it fails, only
    /// the transaction is disposed; the connection stays with the caller.
    /// </summary>
    private static NpgsqlTransaction BeginReadOnly(NpgsqlConnection connection)
    {
        var transaction = connection.BeginTransaction();
        try
        {
            using var enforcement = new NpgsqlCommand(
                "SET TRANSACTION READ ONLY", connection, transaction);
            enforcement.ExecuteNonQuery();
            return transaction;
        }
        catch
        {
            transaction.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the same safe chart projection used by the list. The caller asks
    /// for two rows so identical charts can stay separate records.
    /// </summary>
    public List<JsonObject> MatchChart(string firstName, string lastName, DateOnly birthDate)
    {
        // The filters apply to the projection's output columns, so names are compared after
        // trimming and fallback, and lower() is applied on both sides. For example, "Anna" matches
        // a stored " ANNA ". LIMIT 2 is enough to tell one match from several.
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand(
            "SELECT * FROM (" + Select + ") AS chart WHERE lower(first_name) = lower(@first) AND lower(last_name) = lower(@last) AND birth_date = @birth LIMIT 2",
            connection, transaction);
        command.Parameters.AddWithValue("first", firstName);
        command.Parameters.AddWithValue("last", lastName);
        command.Parameters.AddWithValue("birth", birthDate);
        using var reader = command.ExecuteReader();
        var result = new List<JsonObject>();
        while (reader.Read())
        {
            result.Add(Read(reader));
        }
        return result;
    }

    /// <summary>
    /// Proves the local PostgreSQL can run the exact chart-open query in its
    /// own read-only transaction. No patient row is read or retained.
    /// </summary>
    public void VerifyReadOnly()
    {
        // The check runs in a fresh read-only transaction, just like the chart queries.
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand(
            "SHOW transaction_read_only", connection, transaction);
        // SHOW returns text. Any value other than "on", including a non-string result, stops the
        // check with an exception.
        if (command.ExecuteScalar() as string != "on")
        {
            throw new InvalidOperationException(
                "PostgreSQL hat den schreibgeschützten Modus nicht bestätigt.");
        }
        // With LIMIT 0 the server still resolves every table and column in the projection but
        // returns no rows, so a changed schema fails here with a database exception.
        command.CommandText = "SELECT 1 FROM (" + Select + ") AS chart LIMIT 0";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks the tables behind both history sources before SybeRo starts work.
    /// No patient data is read. The database clock supplies "now", avoiding
    /// drift between Windows and PostgreSQL.
    /// </summary>
    public DateTime CheckOpeningHistory()
    {
        // Each LIMIT 0 select only confirms that the named tables and columns exist. A failure
        // propagates as a database exception.
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand("""
            SELECT objectid, patientobjectid, aufrufzeitpunkt
            FROM aps.patientenaufrufhistorie LIMIT 0
            """, connection, transaction);
        command.ExecuteNonQuery();
        command.CommandText = "SELECT objectid, modificationtimestamp FROM aps.patient LIMIT 0";
        command.ExecuteNonQuery();
        // In PostgreSQL, CURRENT_TIMESTAMP is the start time of the current transaction, here the
        // read-only one opened above.
        command.CommandText = "SELECT CURRENT_TIMESTAMP";
        return (DateTime)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Reads one bounded page. Only internal ids and timestamps leave SQL; the
    /// caller shows the count, never names, birth dates, or database details.
    /// </summary>
    public List<ChartOpening> ReadOpeningHistory(
        DateTime from, DateTime through, ChartOpening? after, int limit)
    {
        // This is keyset paging. The bounds are inclusive, and rows are ordered by time and then
        // objectid. Passing the last row of the previous page as after resumes strictly after it,
        // so rows sharing a timestamp are neither skipped nor repeated. For example, after (10:00,
        // "b") the next row is (10:00, "c") or a later time.
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand("""
            SELECT objectid, patientobjectid, aufrufzeitpunkt
            FROM aps.patientenaufrufhistorie
            WHERE aufrufzeitpunkt >= @from AND aufrufzeitpunkt <= @through
            """, connection, transaction);
        if (after is not null)
        {
            // A row comparison in PostgreSQL compares the time first and uses objectid only to
            // break ties.
            command.CommandText += " AND (aufrufzeitpunkt, objectid) > (@after, @id)";
            command.Parameters.AddWithValue("after", after.OpenedAt);
            command.Parameters.AddWithValue("id", after.Id);
        }
        command.CommandText += " ORDER BY aufrufzeitpunkt, objectid LIMIT @limit";
        command.Parameters.AddWithValue("from", from);
        command.Parameters.AddWithValue("through", through);
        command.Parameters.AddWithValue("limit", limit);
        using var reader = command.ExecuteReader();
        var result = new List<ChartOpening>();
        while (reader.Read())
        {
            result.Add(new ChartOpening(
                reader.GetString(0), reader.GetString(1), reader.GetDateTime(2)));
        }
        return result;
    }

    /// <summary>
    /// Finds distinct saves by observing t2med's own patient rows. This power-user source
    /// requires authorized database access; it only reads timestamps and ids.
    /// </summary>
    public List<ChartOpening> ReadSavedPatients(
        DateTime from, DateTime through, ChartOpening? after, int limit)
    {
        // The paging is the same as ReadOpeningHistory, but on the patient's modification time.
        // The cursor uses after.PatientId because the Id of these entries is built here rather
        // than read.
        using var connection = OpenConnection();
        using var transaction = BeginReadOnly(connection);
        using var command = new NpgsqlCommand("""
            SELECT objectid, modificationtimestamp
            FROM aps.patient
            WHERE modificationtimestamp >= @from AND modificationtimestamp <= @through
            """, connection, transaction);
        if (after is not null)
        {
            command.CommandText += " AND (modificationtimestamp, objectid) > (@after, @id)";
            command.Parameters.AddWithValue("after", after.OpenedAt);
            command.Parameters.AddWithValue("id", after.PatientId);
        }
        command.CommandText += " ORDER BY modificationtimestamp, objectid LIMIT @limit";
        command.Parameters.AddWithValue("from", from);
        command.Parameters.AddWithValue("through", through);
        command.Parameters.AddWithValue("limit", limit);
        using var reader = command.ExecuteReader();
        var result = new List<ChartOpening>();
        while (reader.Read())
        {
            // The Id joins "save", the patient objectid and the save time in ticks. A patient seen
            // at two different modification times therefore gets two distinct ids.
            var saved = reader.GetDateTime(1);
            result.Add(new ChartOpening(
                $"save:{reader.GetString(0)}:{saved.Ticks}", reader.GetString(0), saved));
        }
        return result;
    }

    /// <summary>
    /// Builds the patient JSON shape used by SybeRo.
    /// </summary>
    public static JsonObject ToPatient(
        string? id, string firstName, string lastName, string? birthDate,
        string? streetName, string? houseNumber, string postalCode, string city,
        string country, int? genderCode, string phone, string mobile, string email, int? revision,
        string title = "", string birthName = "", string salutation = "",
        string familyDoctorName = "", bool? notifyAllowed = null)
    {
        // Only non-blank parts are joined, with one space between them. "Hauptstr." and "5" give
        // "Hauptstr. 5", and a lone house number gives just "5".
        var street = string.Join(" ", new[] { streetName, houseNumber }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        // Null text becomes "". An empty birth date and a missing revision become JSON null
        // instead, and notifyAllowed is sent as the string "true", "false" or "".
        return new JsonObject
        {
            ["patientId"] = id ?? "",
            ["firstName"] = firstName ?? "",
            ["lastName"] = lastName ?? "",
            ["birthDate"] = string.IsNullOrEmpty(birthDate) ? null : birthDate,
            ["street"] = street,
            ["streetName"] = streetName ?? "",
            ["houseNumber"] = houseNumber ?? "",
            ["postalCode"] = postalCode ?? "",
            ["city"] = city ?? "",
            ["country"] = country ?? "",
            ["phone"] = phone ?? "",
            ["mobile"] = mobile ?? "",
            ["email"] = email ?? "",
            ["gender"] = Gender(genderCode, salutation),
            ["title"] = title ?? "",
            ["birthName"] = birthName ?? "",
            ["familyDoctorName"] = familyDoctorName ?? "",
            ["notifyAllowed"] = notifyAllowed == null ? "" : notifyAllowed == true ? "true" : "false",
            ["version"] = revision?.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// SybeRo intentionally recognizes only the numeric gender that is
    /// displayable and round-trippable today.  Numeric codes with no selected
    /// vocabulary mapping are omitted rather than guessed or exposed.
    /// </summary>
    private static string Gender(int? genderCode, string salutation) =>
        genderCode switch
        {
            1 => "male",
            2 => "female",
            _ => (salutation ?? "").Trim().ToLowerInvariant() switch
            {
                "herr" or "mr" or "männlich" or "maennlich" => "male",
                "frau" or "ms" or "weiblich" or "mrs" => "female",
                "divers" or "diverse" => "diverse",
                _ => "",
            },
        };

    private static JsonObject Read(NpgsqlDataReader reader)
    {
        // Columns are looked up by name, so the reader does not depend on column order, and SQL
        // NULL becomes "" or null.
        string Text(string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? "" : reader.GetString(reader.GetOrdinal(name));
        string Date(string name)
        {
            var ordinal = reader.GetOrdinal(name);
            // The date is formatted as yyyy-MM-dd. A NULL date gives "", which ToPatient turns
            // into a null birthDate.
            return reader.IsDBNull(ordinal) ? ""
                : reader.GetFieldValue<DateOnly>(ordinal).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        int? Int(string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
        }
        bool? Bool(string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : reader.GetBoolean(ordinal);
        }
        // Salutation is passed so Gender can use it when gender_code is neither 1 nor 2. For
        // example, a NULL code with salutation "Frau" yields "female".
        return ToPatient(
            Text("objectid"), Text("first_name"), Text("last_name"), Date("birth_date"),
            Text("street_name"), Text("house_number"), Text("postal_code"), Text("city"),
            Text("country"), Int("gender_code"), Text("phone"), Text("mobile"), Text("email"), Int("revision"),
            Text("title"), Text("birth_name"), Text("salutation"),
            Text("family_doctor"), Bool("notify_allowed"));
    }

    /// <summary>
    /// Backslashes are doubled first so the escapes added next are not doubled again. "50%_a"
    /// becomes "%50\%\_a%", which matches that literal text anywhere in the name.
    /// </summary>
    private static string Contains(string value)
    {
        var escaped = value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        return "%" + escaped + "%";
    }

    /// <summary>
    /// Used only by OpenConnection; TryOpen probes with the ConnectionString constant instead.
    /// </summary>
    private readonly string _connectionString;
}
