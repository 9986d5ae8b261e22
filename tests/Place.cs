using Microsoft.Data.Sqlite;
using Npgsql;
using T2medServer;

/// <summary>The server's files in their real place (settings, queue, log), removed before each test that uses them.</summary>
internal static class Place
{
    public static readonly string Database = new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = 16569, Database = "t2med", Username = "t2med" }.ConnectionString;

    public static void Clear()
    {
        SqliteConnection.ClearAllPools();
        foreach (var name in new[] { "settings.dpapi", "queue.sqlite", "server.log" })
            File.Delete(Path.Combine(ServerConfiguration.DirectoryPath, name));
    }

    public static string Log() => File.Exists(ServerLog.FilePath) ? File.ReadAllText(ServerLog.FilePath) : "";

    public static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    /// <summary>Status and attempts of every queued opening, sorted.</summary>
    public static string[] Jobs(string? directory = null)
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(directory ?? ServerConfiguration.DirectoryPath, "queue.sqlite"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT status || ':' || attempts FROM history_openings ORDER BY 1";
        var jobs = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) jobs.Add(reader.GetString(0));
        return jobs.ToArray();
    }
}

/// <summary>Calls of the Mivenia cloud stand-in (stubs/MiveniaCloud) at MIVENIA_URL that the web portal makes for a person.</summary>
internal static class Cloud
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("MIVENIA_URL") ?? "http://127.0.0.1:16580/") };

    public static void Approve(string code, string clientId, string locationId)
        => Http.PostAsync("approve", new StringContent(new JsonObject { ["code"] = code, ["clientId"] = clientId, ["locationId"] = locationId }.ToJsonString(), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    public static JsonArray Patients(string locationId) => (JsonArray)JsonNode.Parse(Http.GetStringAsync("patients?locationId=" + Uri.EscapeDataString(locationId)).Result)!;

    /// <summary>A device paired at a new location, as "Code prüfen" pairs it after the portal approved the code.</summary>
    public static CloudDevice Pair()
    {
        var code = ServerConfiguration.NewKey(16);
        Approve(code, "client-1", "location-" + Guid.NewGuid().ToString("N"));
        return Mivenia.RedeemAsync(code, ServerConfiguration.NewKey(), null).GetAwaiter().GetResult()!;
    }
}
