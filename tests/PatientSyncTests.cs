/*
 * Tests PatientSync, which keeps patients in its own SQLite file with a revision number over
 * LocalPatients. Remember stores changed rows under new revisions, and ChangedSince pages by
 * revision with a cursor. The Refresh calls read the practice database and count the rows that
 * changed. Each test gets a new temporary file and deletes it in Dispose.
 */
using SybeRo.T2med;

public sealed class PatientSyncTests : IDisposable
{
    private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
    private readonly PatientSync sync;

    public PatientSyncTests()
    {
        Practice.Clear();
        sync = new PatientSync(new LocalPatients(), file);
    }

    public void Dispose() => File.Delete(file);

    [Fact]
    public void RememberKeepsTheRevisionOfUnchangedRows()
    {
        var anna = LocalPatients.ToPatient("p1", "Anna", "Müller", "1980-02-03", "Hauptstr", "5", "50667", "Köln", "D", 2, "", "", "", 1);
        var bernd = LocalPatients.ToPatient("p2", "Bernd", "Müller", null, "", "", "", "", "", 1, "", "", "", 1);
        // The two new rows get revisions 1 and 2.
        Assert.Equal(2, sync.Remember(new[] { anna, bernd }).Count);
        anna["version"] = "2";
        // A row that differs only in version is not stored again, and nothing is returned.
        Assert.Empty(sync.Remember(new[] { anna }));
        bernd["city"] = "Bonn";
        // A changed city stores p2 again under revision 3, so a full read shows revisions 1 and 3.
        Assert.Equal(3, (int)Assert.Single(sync.Remember(new[] { bernd }))["revision"]!);
        var all = sync.ChangedSince("0");
        Assert.Equal(new[] { 1, 3 }, ((JsonArray)all["items"]!).Select(i => (int)i!["revision"]!));
        // The cursor is the last revision returned, so reading from it gives nothing new and keeps
        // "3". A negative cursor is read as 0.
        var tail = sync.ChangedSince((string)sync.ChangedSince("1")["cursor"]!);
        Assert.Empty((JsonArray)tail["items"]!);
        Assert.Equal("3", (string)tail["cursor"]!);
        Assert.Equal(0, (int)sync.ChangedSince("-4")["since"]!);
    }

    [Fact]
    public void RefreshSearchAndRefreshKnownReadThePracticeDatabase()
    {
        Practice.Patient("p1", "Anna", "Müller", "1980-02-03");
        Practice.Patient("p2", "Bernd", "Schmidt");
        var search = sync.RefreshSearch("Müller", "", "");
        // changedNow counts the rows that differed from the file, so the same search again counts
        // 0. RefreshKnown counts only p2, which the search had not stored.
        Assert.Equal(1, (int)search["changedNow"]!);
        Assert.Equal("p1", (string)search["items"]![0]!["patientId"]!);
        Assert.Equal(0, (int)sync.RefreshSearch("Müller", "", "")["changedNow"]!);
        var known = sync.RefreshKnown(new[] { "p1", "p2" });
        Assert.Equal(1, (int)known["changedNow"]!);
        Assert.Equal(2, ((JsonArray)known["items"]!).Count);
        Assert.Equal(2, ((JsonArray)sync.RefreshSearch("", "", "")["items"]!).Count);
    }
}
