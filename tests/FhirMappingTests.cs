/*
 * Tests the JSON mapping in Fhir without a server. Patient flattens a FHIR Patient resource into
 * the flat fields the clients use, and Merge writes flat fields back into a resource while leaving
 * the input untouched. Validate refuses fields the profile cannot hold, and StreetParts and
 * ShortVersion pull pieces out of an address and a version id.
 */
using SybeRo.T2med;

public sealed class FhirMappingTests
{
    private static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void PatientReadsOfficialNameOwnNamePhysicalAddressAndContacts()
    {
        // The official name is chosen over the maiden one, and the last name comes from the
        // own-name extension, so the prefix in family is dropped; given names are joined with one
        // space.
        var patient = Fhir.Patient(Parse("""
            {"resourceType":"Patient","id":"7","meta":{"versionId":"4"},"birthDate":"1950-01-02","gender":"male",
             "name":[{"use":"maiden","family":"Alt","given":["X"]},
                     {"use":"official","family":"von Berg","_family":{"extension":[{"url":"http://hl7.org/fhir/StructureDefinition/humanname-own-name","valueString":"Berg"}]},"given":["Hans","Peter"]}],
             "address":[{"type":"postal","line":["Postfach 1"],"city":"Bonn"},{"type":"both","line":["Hauptstr.","12a"],"postalCode":"50667","city":"Köln"}],
             "telecom":[{"system":"phone","use":"mobile","value":"0170"},{"system":"phone","use":"home","value":"0221"},{"system":"email","use":"home","value":"h@example.org"}]}
            """));
        Assert.Equal(("7", "Hans Peter", "Berg", "4"), ((string)patient["patientId"]!, (string)patient["firstName"]!, (string)patient["lastName"]!, (string)patient["version"]!));
        // The postal address is passed over for the one of type both; street joins its two lines
        // with a space.
        Assert.Equal(("Hauptstr. 12a", "Hauptstr.", "12a", "Köln"), ((string)patient["street"]!, (string)patient["streetName"]!, (string)patient["houseNumber"]!, (string)patient["city"]!));
        // The home phone goes to phone, the mobile phone to mobile, and the email address to
        // email.
        Assert.Equal(("0221", "0170", "h@example.org"), ((string)patient["phone"]!, (string)patient["mobile"]!, (string)patient["email"]!));
        // Physical answers null when the only address is postal.
        Assert.Null(Fhir.Physical(JsonNode.Parse("""[{"type":"postal"}]""")!.AsArray()));
    }

    [Fact]
    public void MergeRebuildsNamesSplitsTheStreetAndKeepsLinesAligned()
    {
        var resource = Parse("""
            {"resourceType":"Patient","meta":{"versionId":"2"},
             "name":[{"use":"official","family":"van Alt","_family":{"extension":[{"url":"http://fhir.de/StructureDefinition/humanname-namenszusatz","valueString":"Graf"},{"url":"http://hl7.org/fhir/StructureDefinition/humanname-own-prefix","valueString":"van"}]}}],
             "address":[{"type":"physical","line":["c/o Meier","Altweg 1"],"_line":[null,{"extension":[{"url":"http://hl7.org/fhir/StructureDefinition/iso21090-ADXP-streetName","valueString":"Altweg"},{"url":"http://hl7.org/fhir/StructureDefinition/iso21090-ADXP-houseNumber","valueString":"1"}]}]}],
             "telecom":[{"system":"phone","use":"home","value":"0221"},{"system":"email","use":"home","value":"a@example.org"}]}
            """);
        // The fields bring extra spaces around and inside the first name, an empty phone, a new
        // mobile and a street with a house-number range.
        var merged = Fhir.Merge(resource, Parse("""{"firstName":" Anna  Lena ","lastName":"Neu","street":"Hauptstr. 12 - 14a","phone":"","mobile":"0170"}"""));
        var name = merged["name"]![0]!;
        // The rebuilt family keeps the stored namenszusatz and own-prefix values in front of the
        // new last name: "Graf", "van", then "Neu".
        Assert.Equal("Graf van Neu", (string)name["family"]!);
        // Given names are split on runs of whitespace, with the outer spaces trimmed.
        Assert.Equal(new[] { "Anna", "Lena" }, name["given"]!.AsArray().Select(g => (string)g!));
        var address = merged["address"]![0]!;
        // Only the street line is replaced and the c/o line before it stays; _line still has one
        // entry per line, so its extensions stay aligned with their lines.
        Assert.Equal(new[] { "c/o Meier", "Hauptstr. 12 - 14a" }, address["line"]!.AsArray().Select(l => (string)l!));
        Assert.Equal(2, address["_line"]!.AsArray().Count);
        // The whole range "12 - 14a", spaces included, is expected as the house number.
        Assert.Equal(("Hauptstr.", "12 - 14a"), Fhir.StreetParts(address.AsObject()));
        // The empty phone removes the home phone and the mobile is added; the email, which the
        // fields do not name, survives.
        Assert.Equal(new[] { "email:a@example.org", "phone:0170" }, merged["telecom"]!.AsArray().Select(t => (string)t!["system"]! + ":" + (string)t["value"]!).OrderBy(t => t));
        Assert.Contains(Fhir.Profile, merged["meta"]!["profile"]!.AsArray().Select(p => (string)p!));
        // The resource passed in still has its old family, so Merge writes to a copy.
        Assert.Equal("van Alt", (string)resource["name"]![0]!["family"]!);
        // A cleared field and a patient without contacts leave no empty string and no empty array.
        var cleared = Fhir.Merge(Parse("""{"resourceType":"Patient","address":[{"type":"physical","city":"Bonn"}]}"""), Parse("""{"firstName":"A","lastName":"B","city":""}"""));
        Assert.False(cleared["address"]![0]!.AsObject().ContainsKey("city"));
        Assert.False(cleared.ContainsKey("telecom"));
    }

    [Fact]
    public void ValidateRefusesWhatTheProfileCannotTake()
    {
        // Each case is refused with 400: an unknown field, a number in place of a string, a blank
        // first name, a dotted date, the gender "divers", and a line break in a name.
        foreach (var fields in new[] { """{"firstName":"A","lastName":"B","nickname":"C"}""", """{"firstName":"A","lastName":"B","city":5}""", """{"firstName":" ","lastName":"B"}""",
                     """{"firstName":"A","lastName":"B","birthDate":"01.02.1990"}""", """{"firstName":"A","lastName":"B","gender":"divers"}""", """{"firstName":"A","lastName":"B\n"}""" })
            Assert.Equal(400, Assert.Throws<FhirException>(() => Fhir.Validate(Parse(fields))).Status);
        // An ISO date and the gender code "unknown" are accepted.
        Fhir.Validate(Parse("""{"firstName":"A","lastName":"B","birthDate":"1990-02-01","gender":"unknown"}"""));
    }

    [Fact]
    public void StreetPartsAndShortVersion()
    {
        // Without extensions, two lines are read as street name and house number, and a single
        // line gives an empty house number.
        Assert.Equal(("Am Markt", "3"), Fhir.StreetParts(Parse("""{"line":["Am Markt","3"]}""")));
        Assert.Equal(("Ohne Nummer", ""), Fhir.StreetParts(Parse("""{"line":["Ohne Nummer"]}""")));
        // ShortVersion takes the segment after _history; an empty version is refused with 409, the
        // status of a version conflict.
        Assert.Equal("3", Fhir.ShortVersion("https://x/Patient/7/_history/3"));
        Assert.Equal(409, Assert.Throws<FhirException>(() => Fhir.ShortVersion("")).Status);
    }
}
