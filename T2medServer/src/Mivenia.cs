/*
 * Sends JSON requests to a remote HTTP function endpoint and converts each reply into a device
 * record, a completed task or a raw result element. Every public method builds an anonymous
 * payload from a CloudDevice or pairing code and hands it to CallAsync. CallAsync POSTs the
 * payload wrapped as {"data": ...} and returns a detached copy of the reply's "result" property. A
 * non-success status becomes a MiveniaConnectionException, carrying a message taken from a JSON
 * error body when one is present. The shared client uses one base address and does not follow
 * redirects.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace T2medServer;

internal static class Mivenia
{
    /// <summary>
    /// Redirects are not followed, so a POST carrying the device key is only ever sent to this base
    /// address. MIVENIA_URL, when set, replaces it.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // Function names such as "pvsImportPatients" are relative URIs, so they replace the last
        // path segment of the base address; a base without a trailing slash would lose its last
        // segment. The 45 s timeout covers each whole request.
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("MIVENIA_URL") is { Length: > 0 } url ? url : "https://europe-west3-meltera.cloudfunctions.net/"),
        Timeout = TimeSpan.FromSeconds(45)
    };

    public static async Task<CloudDevice?> RedeemAsync(string code, string deviceKey, CloudDevice? previous, CancellationToken token = default)
    {
        // Without a previous device, both deviceId and previousInstallationId are sent as JSON
        // null.
        var response = await CallAsync("pvsRedeemT2medServer", new { pairingCode = code, deviceKey, deviceId = previous?.DeviceId, previousInstallationId = previous?.LocationId }, token);
        // A reply without deviceId means no device was issued; clientId and locationId are only
        // read after that check, and GetProperty throws if either is then missing.
        if (!response.TryGetProperty("deviceId", out var deviceId))
            return null;
        // The device key is the caller's own key, stored alongside the identifiers the service
        // returned.
        return new CloudDevice(response.GetProperty("clientId").GetString()!, response.GetProperty("locationId").GetString()!, deviceId.GetString()!, deviceKey);
    }

    /// <summary>
    /// The result is discarded: success is simply that CallAsync returned without throwing.
    /// </summary>
    public static async Task CheckAsync(CloudDevice device, CancellationToken token = default)
        => await CallAsync("pvsT2medServerSession", new
        {
            clientId = device.ClientId,
            locationId = device.LocationId,
            deviceId = device.DeviceId,
            deviceKey = device.DeviceKey
        }, token);

    public static Task<JsonElement> ImportAsync(CloudDevice device, JsonObject row, string eventId, CancellationToken token)
    {
        // A missing or JSON-null field becomes ""; a value that is not a string makes GetValue
        // throw.
        string Field(string name) => row[name]?.GetValue<string>() ?? "";
        // Maps local field names onto the remote names, for example gender to sex, phone to
        // landlineNumber and notifyAllowed to communicationAllowed.
        var patient = new
        {
            externalPatientId = Field("patientId"), firstName = Field("firstName"),
            lastName = Field("lastName"), birthDate = Field("birthDate"), sex = Field("gender"),
            title = Field("title"), birthName = Field("birthName"),
            familyDoctorName = Field("familyDoctorName"),
            communicationAllowed = Field("notifyAllowed"), street = Field("street"),
            city = Field("city"), postalCode = Field("postalCode"),
            landlineNumber = Field("phone"), mobileNumber = Field("mobile"), email = Field("email")
        };
        // contentDigest is the SHA-256 of the event id followed by the serialized patient, so
        // repeating the same event with identical fields gives the same digest, and changing
        // either gives a new one.
        return CallAsync("pvsImportPatients", new
        {
            clientId = device.ClientId,
            locationId = device.LocationId,
            deviceId = device.DeviceId,
            deviceKey = device.DeviceKey,
            mode = "open",
            patients = new[] { patient },
            contentDigest = ServerConfiguration.Hash(eventId + JsonSerializer.Serialize(patient))
        }, token);
    }

    private static async Task<JsonElement> CallAsync(string name, object data, CancellationToken token)
    {
        // The response is disposed when the method ends, so every read of its body has to happen
        // here.
        using var response = await Http.PostAsJsonAsync(name, new { data }, token);
        if (!response.IsSuccessStatusCode)
            throw new MiveniaConnectionException(response.StatusCode, await ReadErrorAsync(response, token));
        // The element is cloned because the JsonDocument is disposed on return, and an uncloned
        // element would no longer be usable. GetProperty throws if the reply has no "result".
        using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
        return document.RootElement.GetProperty("result").Clone();
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Only a JSON error body carries a user-facing message.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            return null;
        // A malformed JSON body falls through to null, so the caller still gets the status code.
        try
        {
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
            // Each ValueKind check comes before the next lookup because TryGetProperty throws on
            // non-objects; only the shape {"error":{"message":"..."}} yields a message.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object &&
                error.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
                return message.GetString();
        }
        catch (JsonException) { }
        return null;
    }
}
