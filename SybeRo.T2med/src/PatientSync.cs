/*
 * Keeps a local SQLite copy of patient contact data and hands out changes ordered by a revision
 * counter that only grows. The refresh methods pull rows from an IPatientSource and pass them to
 * Remember. Remember hashes a fixed set of contact fields and writes a row with the next revision
 * only when that hash differs from the stored one. ChangedSince then pages through the stored rows
 * above a given revision, 100 at a time, and returns a cursor for the next call. The counter lives
 * in the meta table and is written in the same transaction as the patient rows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SybeRo.T2med;

public sealed class PatientSync
{
    /// <summary>
    /// Order here does not matter to Digest, which sorts the keys. "version" is stored but left out
    /// of the digest, so a version change alone creates no new revision.
    /// </summary>
    public static readonly string[] ContactFields = new[] { "patientId", "firstName", "lastName", "birthDate", "gender", "title", "birthName", "familyDoctorName", "notifyAllowed", "streetName", "houseNumber", "street", "postalCode", "city", "country", "phone", "mobile", "email", "version" };
    private readonly IPatientSource _client;
    private readonly string _path;
    /// <summary>
    /// Serialises the counter's read, increment and write within one instance.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The folder is created first because SQLite does not create missing directories. The index on
    /// (revision, id) matches ChangedSince's filter and sort order.
    /// </summary>
    public PatientSync(IPatientSource client, string? path = null) { _client = client; _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pvsConnectoR", "t2med", "patient-sync.sqlite"); Directory.CreateDirectory(Path.GetDirectoryName(_path)!); using var c = Open(); c.Execute("CREATE TABLE IF NOT EXISTS patients (id TEXT PRIMARY KEY, digest TEXT NOT NULL, body TEXT NOT NULL, revision INTEGER NOT NULL)"); c.Execute("CREATE TABLE IF NOT EXISTS meta (id TEXT PRIMARY KEY, value TEXT NOT NULL)"); c.Execute("CREATE INDEX IF NOT EXISTS patients_revision_id ON patients(revision, id)"); }
    /// <summary>
    /// Opens a new connection on each call, and the caller disposes it. busy_timeout makes a locked
    /// database wait up to 5000 ms before an error is raised.
    /// </summary>
    private SqliteConnection Open() { var c = new SqliteConnection("Data Source=" + _path); c.Open(); using var i=c.CreateCommand(); i.CommandText="PRAGMA journal_mode=DELETE; PRAGMA busy_timeout=5000;"; i.ExecuteNonQuery(); return c; }
    /// <summary>
    /// The sorted map makes the hash independent of the order of properties in the incoming row.
    /// </summary>
    public static string Digest(JsonObject row) { var s = new SortedDictionary<string,string>(); foreach(var n in ContactFields) if(n!="version") s[n]=Fhir.Text(row[n]); return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s,Fhir.Json)))).ToLowerInvariant(); }
    /// <summary>
    /// Copies only the listed fields that are present. Each one is deep-cloned because a JsonNode
    /// can have only one parent.
    /// </summary>
    private static JsonObject View(JsonObject row) { var o=new JsonObject(); foreach(var n in ContactFields) if(row.ContainsKey(n)) o[n]=row[n]?.DeepClone(); return o; }
    public List<JsonObject> Remember(IEnumerable<JsonObject> rows)
    {
        var changed = new List<JsonObject>();
        lock (_gate) using (var db = Open()) using (var tx = db.BeginTransaction()) {
            int revision=Revision(db);
            // A row with an empty patientId is skipped. Each changed row gets its own revision.
            // For example, if the stored revision is 7 and the second of three rows is unchanged,
            // the first row gets 8, the third gets 9, and 9 is saved. A repeated identical id in
            // the same batch sees the digest written earlier in this transaction, so it is
            // skipped.
            foreach(var row in rows){ var id=Fhir.Text(row["patientId"]); if(id.Length==0) continue; var view=View(row); var digest=Digest(view); using var old=db.CreateCommand(); old.CommandText="SELECT digest FROM patients WHERE id=$id"; old.Parameters.AddWithValue("$id",id); if(old.ExecuteScalar() is string d && d==digest) continue; revision++; using var cmd=db.CreateCommand(); cmd.CommandText="INSERT INTO patients(id,digest,body,revision) VALUES($id,$digest,$body,$rev) ON CONFLICT(id) DO UPDATE SET digest=excluded.digest, body=excluded.body, revision=excluded.revision"; cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$digest",digest); cmd.Parameters.AddWithValue("$body",view.ToJsonString(Fhir.Json)); cmd.Parameters.AddWithValue("$rev",revision); cmd.ExecuteNonQuery(); var enriched=(JsonObject)view.DeepClone(); enriched["revision"]=revision; changed.Add(enriched); }
            // If an exception occurs before Commit, the transaction is disposed without
            // committing, so the counter and the rows stay consistent.
            SetRevision(db,revision); tx.Commit();
        }
        return changed;
    }
    public JsonObject ChangedSince(string? sinceText)
    {
        // Text that is not a number, or a negative number, is treated as 0, which means all rows.
        var since = int.TryParse(sinceText, out var v) ? v : 0; if(since < 0) since=0;
        lock (_gate) using (var db = Open()) {
            // The cursor is the last returned revision, or the current revision when nothing is
            // newer. hasMore is true whenever exactly 100 rows come back, even if none remain.
            int revision=Revision(db); using var cmd=db.CreateCommand(); cmd.CommandText="SELECT body, revision FROM patients WHERE revision>$since ORDER BY revision, id LIMIT 100"; cmd.Parameters.AddWithValue("$since",since); var items=new JsonArray(); using var r=cmd.ExecuteReader(); while(r.Read()){ var o=(JsonObject)JsonNode.Parse(r.GetString(0))!; o["revision"]=r.GetInt32(1); items.Add(o); } var cursor=items.Count==0?revision:items[^1]!["revision"]!.GetValue<int>();
            return new JsonObject { ["since"]=since, ["revision"]=revision, ["cursor"]=cursor.ToString(), ["items"]=items, ["hasMore"]=items.Count==100, ["polledAt"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        }
    }
    /// <summary>
    /// With all three search terms empty, returns the first page of every stored row. Otherwise it
    /// returns only the rows this call changed.
    /// </summary>
    public JsonObject RefreshSearch(string family, string given, string birthdate) { var search=_client.Search(family,given,birthdate,false); var upstream=search["items"] as JsonArray ?? new JsonArray(); var changed=Remember(upstream.OfType<JsonObject>()); var all=ChangedSince("0"); var items=string.IsNullOrEmpty(family)&&string.IsNullOrEmpty(given)&&string.IsNullOrEmpty(birthdate)?all["items"]!.DeepClone():new JsonArray(changed.Select(r=>r.DeepClone()).ToArray()); return new JsonObject { ["matched"]=search["total"]?.DeepClone()??upstream.Count, ["hasMoreUpstream"]=search["hasMore"]?.DeepClone()??false, ["changedNow"]=changed.Count, ["revision"]=all["revision"]!.DeepClone(), ["items"]=items }; }

    public JsonObject RefreshKnown(IReadOnlyList<string> ids)
    {
        // Fetches each id one at a time, in order.
        var fetched = ids.Select(id => _client.Get(id)).ToList();
        var changed = Remember(fetched);
        var result = ChangedSince("0");
        result["changedNow"] = changed.Count;
        return result;
    }
    /// <summary>
    /// A missing or unparsable value reads as 0.
    /// </summary>
    private static int Revision(SqliteConnection db) { using var c=db.CreateCommand(); c.CommandText="SELECT value FROM meta WHERE id='revision'"; return int.TryParse(c.ExecuteScalar() as string,out var v)?v:0; }
    private static void SetRevision(SqliteConnection db,int value) { using var c=db.CreateCommand(); c.CommandText="INSERT INTO meta(id,value) VALUES('revision',$v) ON CONFLICT(id) DO UPDATE SET value=excluded.value"; c.Parameters.AddWithValue("$v",value.ToString()); c.ExecuteNonQuery(); }
    public static JsonObject OpenUnsupported(string patientId) => new() { ["supported"] = false, ["patientId"] = patientId, ["error"] = "T2med unterstützt derzeit keinen Aufruf der Patientenakte aus einer Drittanbieter-Anwendung. Deep Links gehen nur von T2med zum Drittanbieter. Ein Reverse-Deep-Link ist laut Hersteller nur perspektivisch geplant.", ["evidence"] = new JsonObject { ["publicFaq"]="https://fhir.t2med.de/faq/", ["rea"]=new JsonArray("ev_8345c358fd10f14f2fb74de10887cc70149ad56d7e76e3d32b03848547ed372f","ev_2e94a3f42d7076dfb522706943a6ea041812cfc1c80436b91a35c22fe04836e4","ev_9da371b33ea61e76f05ea5b3c44b9beb85ab401f83eca672183e358edc2b45f7") }};
}

/// <summary>
/// For statements without parameters or results.
/// </summary>
internal static class SqliteExt { public static void Execute(this SqliteConnection db,string sql){using var c=db.CreateCommand();c.CommandText=sql;c.ExecuteNonQuery();} }

public interface ITokenFlow { string Base { get; } string ApiKey { get; } string ClientId { get; } string ClientSecret { get; } string PasswordlessUser { get; set; } JsonObject Request(string path,Dictionary<string,string> data); JsonObject DirectToken(string username,string password); }
/// <summary>
/// PatientSync calls only Search and Get. It reads "items", "total" and "hasMore" from the search
/// result.
/// </summary>
public interface IPatientSource { bool Demo { get; } string BaseUrl { get; } JsonObject Search(string family,string given,string birthdate,bool context); JsonObject Get(string id); JsonObject Create(JsonObject fields); JsonObject Update(string id,JsonObject fields); JsonObject Delete(string id,string version); }
