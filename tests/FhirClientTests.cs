/*
 * Exercises FhirClient against the installed server in three tests. The first walks one patient
 * through search, read, create and versioned update. The second maps each server answer and each
 * transport fault to the Status of a FhirException. The third checks which server certificates a
 * client accepts. Each client takes its token from a new session made by Installed.Session.
 */
using SybeRo.T2med;

public sealed class FhirClientTests
{
    [Fact]
    public void SearchesReadsCreatesAndUpdatesThroughTheInstalledServer()
    {
        var fhir = Installed.Client("kontext-" + Guid.NewGuid().ToString("N"));
        // Search takes last name, first name, birth date and a context flag, in that order; the
        // two partial terms must match exactly one patient.
        var found = fhir.Search("must", "erika", "", false);
        Assert.Equal("1001", (string)Assert.Single((JsonArray)found["items"]!)!["patientId"]!);
        Assert.Equal("Muster", (string)fhir.Get("1001")["lastName"]!);
        var created = fhir.Create(new JsonObject { ["firstName"] = "Kai", ["lastName"] = "Neumann", ["birthDate"] = "2000-02-29", ["phone"] = "0228 1" });
        var id = (string)created["patientId"]!;
        // With the flag set and no terms, the search lists this client's context, and the patient
        // just created is first.
        Assert.Equal(id, (string)fhir.Search("", "", "", true)["items"]![0]!["patientId"]!);
        // An update must carry the version from the latest reply; the second update below reuses
        // this stale one and gets 409.
        var version = (string)created["item"]!["version"]!;
        var updated = fhir.Update(id, new JsonObject { ["firstName"] = "Kai", ["lastName"] = "Neumann", ["city"] = "Bonn", ["version"] = version });
        Assert.Empty((JsonArray)updated["unappliedFields"]!);
        Assert.Equal("Bonn", (string)fhir.Get(id)["city"]!);
        Assert.Equal(409, Assert.Throws<FhirException>(() => fhir.Update(id, new JsonObject { ["firstName"] = "Kai", ["lastName"] = "Neu", ["version"] = version })).Status);
        // The server keeps no mobile number, which the update reports.
        var mobile = fhir.Update(id, new JsonObject { ["firstName"] = "Kai", ["lastName"] = "Neumann", ["mobile"] = "0170 9", ["version"] = (string)updated["item"]!["version"]! });
        Assert.Equal("[\"mobile\"]", mobile["unappliedFields"]!.ToJsonString());
    }

    [Fact]
    public void MapsTheServersErrors()
    {
        var session = Installed.Session();
        var url = T2medInstall.Url();
        // A wrong API key gives 403 and an unknown token gives 401, so the client keeps the two
        // refusals apart.
        Assert.Equal(403, Assert.Throws<FhirException>(() => new FhirClient(url, "wrong-key", session.GetToken()).Get("1001")).Status);
        Assert.Equal(401, Assert.Throws<FhirException>(() => new FhirClient(url, Installed.ApiKey, "no-such-token").Get("1001")).Status);
        var fhir = new FhirClient(url, Installed.ApiKey, session.GetToken());
        Assert.Equal(404, Assert.Throws<FhirException>(() => fhir.Get("9999")).Status);
        // An id with path characters is refused with 400, and so is a search with every term
        // empty.
        Assert.Equal(400, Assert.Throws<FhirException>(() => fhir.Get("../x")).Status);
        Assert.Equal(400, Assert.Throws<FhirException>(() => fhir.Search("", "", "", false)).Status);
        // A context search on a client built without a context id answers 409.
        Assert.Equal(409, Assert.Throws<FhirException>(() => fhir.Search("x", "", "", true)).Status);
        // The server does not allow deletes, and the client reports that as 405.
        Assert.Equal(405, Assert.Throws<FhirException>(() => fhir.Delete("1001", "1")).Status);
        // Replacing Transport skips the network: a 500 from the server surfaces as 502, and an
        // IOException from the transport as 503.
        fhir.Transport = _ => new FhirReply { Status = 500 };
        Assert.Equal(502, Assert.Throws<FhirException>(() => fhir.Get("1001")).Status);
        fhir.Transport = _ => throw new IOException();
        Assert.Equal(503, Assert.Throws<FhirException>(() => fhir.Get("1001")).Status);
    }

    [Fact]
    public void TrustsThePinnedCertificateOrTheCaFileAndNothingElse()
    {
        var session = Installed.Session();
        var url = T2medInstall.Url();
        // The pinned fingerprint is swapped for one that matches no certificate, and the request
        // then fails with 503, the same status as a transport fault.
        Installed.With("fingerprint.store", Installed.Store(new string('a', 64)), () =>
            Assert.Equal(503, Assert.Throws<FhirException>(() => new FhirClient(url, Installed.ApiKey, session.GetToken()).Get("1001")).Status));
        Assert.Equal("Muster", (string)new FhirClient(url, Installed.ApiKey, session.GetToken(), caFile: Installed.CaFile).Get("1001")["lastName"]!);
        // Any other root from the system store must be refused, so the CA file limits trust to
        // that one file.
        var otherRoot = Directory.GetFiles("/etc/ssl/certs", "*.pem").First();
        Assert.Equal(503, Assert.Throws<FhirException>(() => new FhirClient(url, Installed.ApiKey, session.GetToken(), caFile: otherRoot).Get("1001")).Status);
    }
}
