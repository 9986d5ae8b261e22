/*
 * Tests LocalPatients, which reads the practice's Postgres database directly. Each test first
 * calls Practice.Clear and then inserts its own rows. Search, Get and MatchChart read patients,
 * and every write is refused with 403. The history readers page within a time range, taking the
 * last item of the previous page as the cursor.
 */
using SybeRo.T2med;

public sealed class LocalPatientsTests
{
    private readonly LocalPatients db = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so this clear runs before every test.
    /// </summary>
    public LocalPatientsTests() => Practice.Clear();

    /// <summary>
    /// Patient ids of a result page, in the order the page gives them.
    /// </summary>
    private static string[] Ids(JsonObject page) => ((JsonArray)page["items"]!).Select(i => (string)i!["patientId"]!).ToArray();

    [Fact]
    public void SearchFiltersByEachTermAndTakesLikeCharactersLiterally()
    {
        Practice.Patient("p1", "Anna", "Müller", "1980-02-03");
        Practice.Patient("p2", "Bernd", "Müller", "1975-01-01");
        Practice.Patient("p3", "Anna", "Schmidt", "1980-02-03");
        Practice.Patient("p4", "Carl", "50%_a", null);
        Practice.Patient("p5", "Dora", "50xya", null);
        // Terms match regardless of case, and all given terms must match together: the three terms
        // at once leave only p1.
        Assert.Equal(new[] { "p1", "p2" }, Ids(db.Search("müll", "", "", false)));
        Assert.Equal(new[] { "p1", "p3" }, Ids(db.Search("", "ann", "", false)));
        Assert.Equal(new[] { "p1", "p3" }, Ids(db.Search("", "", "1980-02-03", false)));
        Assert.Equal(new[] { "p1" }, Ids(db.Search("Müller", "Anna", "1980-02-03", false)));
        // "%" and "_" are matched as themselves, not as LIKE wildcards; as wildcards they would
        // also have matched p5.
        Assert.Equal(new[] { "p4" }, Ids(db.Search("50%_", "", "", false)));
        Assert.Equal("1980-02-03", (string)db.Search("Schmidt", "", "", false)["items"]![0]!["birthDate"]!);
    }

    [Fact]
    public void SearchRefusesABadBirthDateAndAnswersTheContextPageEmpty()
    {
        // A birth date not in ISO form, here a dotted one, is refused with 400.
        Assert.Equal(400, Assert.Throws<FhirException>(() => db.Search("", "", "03.02.1980", false)).Status);
        var context = db.Search("x", "", "", true);
        Assert.Empty((JsonArray)context["items"]!);
        Assert.False((bool)context["hasMore"]!);
    }

    [Fact]
    public void SearchCapsThePageAt2000()
    {
        // Inserts 2001 patients in one statement with generate_series.
        using (var connection = Practice.Connect())
        using (var command = new Npgsql.NpgsqlCommand("INSERT INTO aps.patient (objectid, namensdaten_vorname, namensdaten_nachname) SELECT 'n' || i, 'Vor', 'Nach' FROM generate_series(1, @count) AS i", connection))
        {
            command.Parameters.AddWithValue("count", 2001);
            command.ExecuteNonQuery();
        }
        var page = db.Search("", "", "", false);
        // The page and its total stop at 2000, one fewer than matched, and hasMore tells that rows
        // were left out.
        Assert.Equal(2000, (int)page["total"]!);
        Assert.True((bool)page["hasMore"]!);
    }

    [Fact]
    public void GetReadsContactsDoctorAndFallsBackToThePerson()
    {
        Practice.Insert("arzt", new { objectid = "a1", namensdaten_titel = "Dr.", namensdaten_vorname = "Eva", namensdaten_nachname = "Haus" });
        Practice.Insert("person", new { objectid = "p1", namensdaten_vorname = "Anna", anschrift_strasse = "Hauptstr", anschrift_hausnummer = "5", anschrift_ort = "Köln", geschlecht = 2 });
        // The patient's first name is blank, so Get takes it from the person row with the same
        // objectid; that row also gives the street, house number, city and gender code 2, read as
        // female.
        Practice.Insert("patient", new { objectid = "p1", namensdaten_vorname = " ", namensdaten_nachname = "Müller", hausarzt_objectid = "a1", benachrichtigungerlaubt = true, revision = 7 });
        Practice.Insert("telefonnummer", new { objectid = "t1", nummer = "0221 1", typ = 1 });
        Practice.Insert("telefonnummer", new { objectid = "t2", nummer = "0170 2", typ = 2 });
        Practice.Insert("telefonnummer", new { objectid = "t3", nummer = "0221 3", typ = 1 });
        // The links are inserted out of order. The landline with order 0 becomes phone ahead of
        // the one with order 1, so the link order decides, not the insert order.
        Practice.Insert("patient_telefonnummer", new { patient_objectid = "p1", telefonnummern_objectid = "t3", telefonnummern_order = 1 });
        Practice.Insert("patient_telefonnummer", new { patient_objectid = "p1", telefonnummern_objectid = "t1", telefonnummern_order = 0 });
        Practice.Insert("patient_telefonnummer", new { patient_objectid = "p1", telefonnummern_objectid = "t2", telefonnummern_order = 2 });
        Practice.Insert("emailadresse", new { objectid = "e1", emailadresse = "anna@example.org", kategorie = "Privat" });
        Practice.Insert("patient_emailadresse", new { patient_objectid = "p1", emailadressen_objectid = "e1", emailadressen_order = 0 });
        // The id is trimmed before the lookup; a blank id and an unknown id both give 404.
        var patient = db.Get(" p1 ");
        Assert.Equal("Anna", (string)patient["firstName"]!);
        Assert.Equal("Müller", (string)patient["lastName"]!);
        Assert.Equal("Hauptstr 5", (string)patient["street"]!);
        Assert.Equal("female", (string)patient["gender"]!);
        Assert.Equal("0221 1", (string)patient["phone"]!);
        Assert.Equal("0170 2", (string)patient["mobile"]!);
        Assert.Equal("anna@example.org", (string)patient["email"]!);
        // The family doctor's title, first name and last name are joined with spaces.
        Assert.Equal("Dr. Eva Haus", (string)patient["familyDoctorName"]!);
        Assert.Equal("true", (string)patient["notifyAllowed"]!);
        Assert.Equal("7", (string)patient["version"]!);
        Assert.Null(patient["birthDate"]);
        Assert.Equal(404, Assert.Throws<FhirException>(() => db.Get(" ")).Status);
        Assert.Equal(404, Assert.Throws<FhirException>(() => db.Get("p9")).Status);
    }

    [Fact]
    public void MatchChartFindsByNameAndBirthDateIgnoringCase()
    {
        Practice.Patient("p1", "Anna", "Müller", "1980-02-03");
        Practice.Patient("p2", "Anna", "Müller", "1980-02-04");
        // Both patients share the names and differ only in birth date; the names are given in a
        // different case than stored.
        var matches = db.MatchChart("anna", "MÜLLER", DateOnly.ParseExact("1980-02-03", "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None));
        Assert.Equal("p1", (string)Assert.Single(matches)["patientId"]!);
    }

    [Fact]
    public void EveryWriteIsRefused()
    {
        Assert.Equal(403, Assert.Throws<FhirException>(() => db.Create(new JsonObject())).Status);
        Assert.Equal(403, Assert.Throws<FhirException>(() => db.Update("p1", new JsonObject())).Status);
        Assert.Equal(403, Assert.Throws<FhirException>(() => db.Delete("p1", "1")).Status);
    }

    [Fact]
    public void ChecksRunReadOnlyAndTellTheDatabaseClock()
    {
        // VerifyReadOnly passes on the practice database, but throws PostgresException when
        // pointed at the postgres database.
        db.VerifyReadOnly();
        // CheckOpeningHistory returns the database's time, expected within one minute of this
        // machine's UTC clock.
        Assert.InRange(db.CheckOpeningHistory(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.NotNull(LocalPatients.TryOpen());
        Assert.Throws<Npgsql.PostgresException>(() => new LocalPatients(LocalPatients.ConnectionString.Replace("Database=t2med", "Database=postgres")).VerifyReadOnly());
    }

    [Fact]
    public void HistoryPagesAcrossEqualTimestamps()
    {
        var at = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        Practice.Opening("o3", "p1", at);
        Practice.Opening("o1", "p2", at);
        Practice.Opening("o2", "p3", at);
        Practice.Opening("o0", "p4", at.AddHours(-1));
        // Three openings share one timestamp and are ordered by id within it. The opening an hour
        // earlier lies outside the range.
        var first = db.ReadOpeningHistory(at, at, null, 2);
        Assert.Equal(new[] { "o1", "o2" }, first.Select(o => o.Id));
        // The last item of the first page, passed as cursor, gives only o3, so equal timestamps
        // are neither skipped nor repeated.
        Assert.Equal(new[] { "o3" }, db.ReadOpeningHistory(at, at, first[1], 2).Select(o => o.Id));
        Practice.Patient("s2", "A", "B", saved: at);
        Practice.Patient("s1", "A", "B", saved: at);
        Practice.Patient("s3", "A", "B", saved: at);
        var saved = db.ReadSavedPatients(at, at, null, 2);
        // Saved patients with the same save time are ordered by patient id.
        Assert.Equal(new[] { "s1", "s2" }, saved.Select(o => o.PatientId));
        // The id of a save is "save:", the patient id, a colon, then the ticks of the save time.
        Assert.Equal("save:s1:" + at.Ticks, saved[0].Id);
        Assert.Equal(new[] { "s3" }, db.ReadSavedPatients(at, at, saved[1], 2).Select(o => o.PatientId));
    }
}
