/*
 * Maps FHIR Patient resources held as JSON nodes to a flat object of string fields and back again.
 * Patient reads the official name, a physical or fallback address and telecom entries into that
 * object. Merge validates such an object, deep-clones the resource and writes back only the fields
 * present, keeping unrelated members and extensions. Text, Extension and SetExtension read and
 * replace valueString extensions, while StreetParts and SplitStreet derive street name and house
 * number from structured line extensions or free text. FhirCall and FhirReply only carry request
 * and reply data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SybeRo.T2med;

// Serverseitiges FHIR-Mapping fuer Patientenressourcen.
public static class Fhir
{
    /// <summary>
    /// Merge appends this to meta.profile unless an identical entry is already there.
    /// </summary>
    public const string Profile = "https://fhir.t2med.de/StructureDefinition/FhirApiPatient|1.0.0";
    public const string ContextSystem = "https://fhir.t2med.de/identifier/kontext";
    /// <summary>
    /// Extension URLs read and written through Extension and SetExtension; Merge builds family from
    /// NameAddition, OwnPrefix and the OwnName surname, in that order.
    /// </summary>
    public const string OwnName = "http://hl7.org/fhir/StructureDefinition/humanname-own-name";
    public const string OwnPrefix = "http://hl7.org/fhir/StructureDefinition/humanname-own-prefix";
    public const string NameAddition = "http://fhir.de/StructureDefinition/humanname-namenszusatz";
    /// <summary>
    /// StreetName and HouseNumber sit on elements of an address's _line array; AddressAddition is
    /// appended to the rebuilt line text.
    /// </summary>
    public const string StreetName = "http://hl7.org/fhir/StructureDefinition/iso21090-ADXP-streetName";
    public const string HouseNumber = "http://hl7.org/fhir/StructureDefinition/iso21090-ADXP-houseNumber";
    public const string AddressAddition = "http://hl7.org/fhir/StructureDefinition/iso21090-ADXP-additionalLocator";

    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Yields "" for null, for objects and arrays, and for values that are not strings, such as a
    /// number, so callers never see null.
    /// </summary>
    public static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// Returns the valueString of the first extension whose url matches; "" when metadata is null,
    /// has no extension array, has no match, or the match carries a non-string value.
    /// </summary>
    public static string Extension(JsonNode? metadata, string url)
    {
        if (metadata?["extension"] is not JsonArray extensions) return "";
        foreach (var item in extensions)
            if (item is JsonObject ext && Text(ext["url"]) == url) return Text(ext["valueString"]);
        return "";
    }

    /// <summary>
    /// Rebuilds the extension array: other entries are cloned in their order, the first match is
    /// kept and moved to the end, and later duplicates are dropped. For example, [A, X, B] with a
    /// non-empty value becomes [A, B, X]. An empty value deletes the match, and an empty array
    /// removes the member.
    /// </summary>
    public static void SetExtension(JsonObject metadata, string url, string value)
    {
        var next = new JsonArray();
        JsonObject? own = null;
        if (metadata["extension"] is JsonArray extensions)
            foreach (var item in extensions)
            {
                // Cloning is needed because a JsonNode can have only one parent, so the original
                // items cannot be added to the new array.
                if (item is JsonObject ext && Text(ext["url"]) == url) { own ??= (JsonObject)ext.DeepClone(); }
                else if (item != null) next.Add(item.DeepClone());
            }
        if (!string.IsNullOrEmpty(value))
        {
            own ??= new JsonObject { ["url"] = url };
            // The keys are copied to a list before removal so the object is not changed while it
            // is enumerated; any other value[x] is cleared so that only valueString remains.
            foreach (var key in own.Select(p => p.Key).Where(k => k.StartsWith("value", StringComparison.Ordinal)).ToList())
                own.Remove(key);
            own["valueString"] = value;
            next.Add(own);
        }
        if (next.Count == 0) metadata.Remove("extension");
        else metadata["extension"] = next;
    }

    /// <summary>
    /// Lazy street part, then whitespace, then a house number made of digits, an optional letter,
    /// an optional range or slash part and an optional lone letter. For example, "Hauptstraße 12a"
    /// gives ("Hauptstraße", "12a") and "Am Markt 3 - 5" gives ("Am Markt", "3 - 5").
    /// </summary>
    private static readonly Regex Street = new(@"^(.+?)\s+(\d+\w?(?:\s*[-/]\s*\d+\w?)?(?:\s+[A-Za-z])?)$", RegexOptions.CultureInvariant);

    public static (string, string) SplitStreet(string? value)
    {
        var m = Street.Match((value ?? "").Trim());
        // Without a match, the whole trimmed text becomes the street and the house number is
        // empty, so "Marktplatz" gives ("Marktplatz", ""), and null gives ("", "").
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : ((value ?? "").Trim(), "");
    }

    /// <summary>
    /// Street and house number are searched for separately across the _line elements, each taking
    /// the first non-empty value. Free line text is split only when both are empty, so a line
    /// ["Hauptstraße 5"] without _line gives ("Hauptstraße", "5").
    /// </summary>
    public static (string, string) StreetParts(JsonObject? address)
    {
        if (address?["_line"] is JsonArray lines)
        {
            var street = "";
            var house = "";
            foreach (var line in lines)
            {
                if (street.Length == 0)
                {
                    var value = Extension(line, StreetName);
                    if (value is { Length: > 0 }) street = value;
                }
            }
            foreach (var line in lines)
            {
                if (house.Length == 0)
                {
                    var value = Extension(line, HouseNumber);
                    if (value is { Length: > 0 }) house = value;
                }
            }
            if (street.Length > 0 || house.Length > 0) return (street, house);
        }
        return SplitStreet(address?["line"] is JsonArray simple ? string.Join(" ", simple.Select(Text).Where(s => s.Length > 0)) : "");
    }

    /// <summary>
    /// Returns the first object typed physical or both. Otherwise it returns the first one not
    /// typed postal, including one with no type, so [postal, {}] returns {}; when only postal
    /// addresses exist it returns null.
    /// </summary>
    public static JsonObject? Physical(JsonArray addresses)
    {
        JsonObject? postal = null;
        foreach (var item in addresses)
        {
            if (item is not JsonObject row) continue;
            var type = Text(row["type"]);
            if (type == "physical" || type == "both") return row;
            if (type != "postal" && postal == null) postal = row;
        }
        return postal;
    }

    /// <summary>
    /// Allow-list for Validate; patientId is absent, so an input object carrying it is rejected.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
        { "firstName", "lastName", "birthDate", "street", "streetName", "houseNumber", "postalCode", "city",
          "country", "phone", "mobile", "email", "gender", "version" };

    /// <summary>
    /// lastName prefers the own-name extension, because family may also hold a prefix and a name
    /// addition, as Merge writes it. birthDate and version are cloned as found and may be null or
    /// non-string. street joins every line entry, while streetName and houseNumber come from
    /// StreetParts.
    /// </summary>
    public static JsonObject Patient(JsonObject resource)
    {
        var names = resource["name"] as JsonArray ?? [];
        JsonObject? preferred = null;
        foreach (var item in names)
            if (item is JsonObject name && Text(name["use"]) == "official") { preferred = name; break; }
        preferred ??= names.FirstOrDefault() as JsonObject ?? new JsonObject();
        var addresses = resource["address"] as JsonArray ?? [];
        var address = Physical(addresses) ?? new JsonObject();
        var (street, house) = StreetParts(address);
        var telecom = resource["telecom"] as JsonArray ?? [];
        // Returns the value of the first telecom entry matching both system and use, or "".
        string Contact(string system, string use)
        {
            foreach (var item in telecom)
                if (item is JsonObject row && Text(row["system"]) == system && Text(row["use"]) == use) return Text(row["value"]);
            return "";
        }
        var given = preferred["given"] as JsonArray;
        return new JsonObject
        {
            ["patientId"] = Text(resource["id"]),
            ["firstName"] = given == null ? "" : string.Join(" ", given.Select(Text).Where(s => s.Length > 0)),
            ["lastName"] = Extension(preferred["_family"], OwnName) is { Length: > 0 } own ? own : Text(preferred["family"]),
            ["birthDate"] = resource.ContainsKey("birthDate") ? resource["birthDate"]?.DeepClone() : null,
            ["street"] = address["line"] is JsonArray line ? string.Join(" ", line.Select(Text).Where(s => s.Length > 0)) : "",
            ["streetName"] = street, ["houseNumber"] = house,
            ["postalCode"] = Text(address["postalCode"]), ["city"] = Text(address["city"]), ["country"] = Text(address["country"]),
            ["phone"] = Contact("phone", "home"), ["mobile"] = Contact("phone", "mobile"), ["email"] = Contact("email", "home"),
            ["gender"] = Text(resource["gender"]),
            ["version"] = (resource["meta"] as JsonObject)?.ContainsKey("versionId") == true ? resource["meta"]!["versionId"]?.DeepClone() : null,
        };
    }

    /// <summary>
    /// Every value must be a JSON string of at most 500 characters with no control character, so a
    /// JSON null is rejected too. First and last name must be non-blank, which makes both required
    /// on every Merge. A birthDate must match yyyy-MM-dd exactly, so "1980-02-30" fails.
    /// </summary>
    public static void Validate(JsonObject? fields)
    {
        if (fields == null) throw new FhirException("Unbekannte Patientenfelder.", 400);
        foreach (var item in fields)
        {
            if (!Fields.Contains(item.Key)) throw new FhirException("Unbekannte Patientenfelder.", 400);
            if (item.Value is JsonValue v && v.TryGetValue<string>(out var text) && text.Length <= 500
                && !text.Any(c => c < ' ')) continue;
            throw new FhirException("Ungültiges Patientenfeld: " + item.Key, 400);
        }
        if (Text(fields["firstName"]).Trim().Length == 0 || Text(fields["lastName"]).Trim().Length == 0)
            throw new FhirException("Vorname und Nachname sind erforderlich.", 400);
        if (Text(fields["birthDate"]).Length > 0 && !DateOnly.TryParseExact(Text(fields["birthDate"]), "yyyy-MM-dd", out _))
            throw new FhirException("Ungültiges Geburtsdatum.", 400);
        var gender = Text(fields["gender"]);
        // Empty gender is accepted because Merge then leaves gender and _gender as they were;
        // "other" is rejected.
        if (gender is not "" and not "male" and not "female" and not "unknown")
            throw new FhirException("Geschlecht: male, female oder unknown. Divers/unbestimmt bleiben beim Bearbeiten unverändert.", 400);
    }

    /// <summary>
    /// Validation runs before anything is cloned, and all changes go to a deep clone, so the
    /// caller's resource stays unchanged on failure. Absent fields leave their members alone, but
    /// the preferred name is always rewritten.
    /// </summary>
    public static JsonObject Merge(JsonObject resource, JsonObject fields)
    {
        Validate(fields);
        var next = (JsonObject)resource.DeepClone();
        var meta = next["meta"] as JsonObject;
        if (meta == null) { meta = new JsonObject(); next["meta"] = meta; }
        var profiles = meta["profile"] as JsonArray;
        if (profiles == null) { profiles = new JsonArray(); meta["profile"] = profiles; }
        if (!profiles.Select(Text).Contains(Profile)) profiles.Add(Profile);
        var names = next["name"] as JsonArray;
        if (names == null) { names = new JsonArray(); next["name"] = names; }
        var first = Preferred(names, "official");
        // The preferred name is moved to index 0 so that Patient, falling back to the first entry,
        // reads it again.
        names.Remove(first); names.Insert(0, first);
        var family = first["_family"] as JsonObject;
        if (family == null) { family = new JsonObject(); first["_family"] = family; }
        var surname = Text(fields["lastName"]).Trim();
        SetExtension(family, OwnName, surname);
        // With addition "Graf", prefix "von" and surname "Berg", family becomes "Graf von Berg";
        // empty parts are skipped.
        first["family"] = string.Join(" ", new[] { Extension(family, NameAddition), Extension(family, OwnPrefix), surname }.Where(s => s.Length > 0));
        var given = new JsonArray();
        // Splitting on spaces drops empty pieces, so "Anna  Maria" gives ["Anna", "Maria"].
        foreach (var value in Text(fields["firstName"]).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)) given.Add(value);
        first["given"] = given;
        // A birthDate key with an empty value removes the member, and a missing key leaves it as
        // it is.
        if (fields.ContainsKey("birthDate"))
        {
            if (Text(fields["birthDate"]).Length > 0) next["birthDate"] = Text(fields["birthDate"]);
            else next.Remove("birthDate");
        }
        // _gender is removed with a new gender because its extensions described the old value.
        if (Text(fields["gender"]).Length > 0) { next["gender"] = Text(fields["gender"]); next.Remove("_gender"); }
        string[] structured = ["postalCode", "city", "country"];
        if (fields.ContainsKey("street") || fields.ContainsKey("streetName") || fields.ContainsKey("houseNumber") ||
            structured.Any(fields.ContainsKey))
        {
            var addresses = next["address"] as JsonArray;
            if (addresses == null) { addresses = new JsonArray(); next["address"] = addresses; }
            var address = Physical(addresses);
            if (address == null)
            {
                address = new JsonObject { ["use"] = "home", ["type"] = "physical" };
                addresses.Add(address);
            }
            var type = Text(address["type"]);
            // An address chosen without the physical or both type is retyped as physical.
            address["type"] = type is "physical" or "both" ? type : "physical";
            if (fields.ContainsKey("street") || fields.ContainsKey("streetName") || fields.ContainsKey("houseNumber"))
            {
                var (sName, sHouse) = StreetParts(address);
                // A lone street is split with SplitStreet; otherwise streetName and houseNumber
                // override separately, and a part not given keeps its current value from
                // StreetParts.
                if (fields.ContainsKey("street") && !fields.ContainsKey("streetName") && !fields.ContainsKey("houseNumber"))
                    (sName, sHouse) = SplitStreet(Text(fields["street"]));
                else
                {
                    if (fields.ContainsKey("streetName")) sName = Text(fields["streetName"]).Trim();
                    if (fields.ContainsKey("houseNumber")) sHouse = Text(fields["houseNumber"]).Trim();
                }
                if (address["line"] is not JsonArray line) { line = new JsonArray(); address["line"] = line; }
                if (address["_line"] is not JsonArray extension) { extension = new JsonArray(); address["_line"] = extension; }
                // Targets the first _line element carrying street or house extensions, else index
                // 0; both arrays are then padded with nulls because FHIR pairs line and _line
                // entries by index.
                var structuredIndex = 0;
                for (var i = 0; i < extension.Count; i++)
                    if (Extension(extension[i], StreetName).Length > 0 || Extension(extension[i], HouseNumber).Length > 0)
                    { structuredIndex = i; break; }
                while (line.Count <= structuredIndex) line.Add(null);
                while (extension.Count < line.Count) extension.Add(null);
                var own = extension[structuredIndex] as JsonObject;
                var element = own ?? new JsonObject();
                SetExtension(element, StreetName, sName);
                SetExtension(element, HouseNumber, sHouse);
                // Line text is street, house number and any address addition, for example
                // "Hauptstraße 5 App. 2".
                var text = string.Join(" ", new[] { sName, sHouse, Extension(element, AddressAddition) }.Where(s => s.Length > 0));
                var empty = element.Count == 0;
                // When the text and the element are both empty, the index is removed from both
                // arrays; otherwise the text is written, as null when empty, and a new element is
                // stored only if it gained members.
                if (text.Length == 0 && empty) { line.RemoveAt(structuredIndex); extension.RemoveAt(structuredIndex); }
                else
                {
                    line[structuredIndex] = text.Length == 0 ? null : text;
                    if (empty) extension[structuredIndex] = null;
                    else if (own == null) extension[structuredIndex] = element;
                }
                // A _line holding only nulls is dropped, and so is an empty line array.
                if (!extension.Any(node => node != null)) address.Remove("_line");
                if (line.Count == 0) address.Remove("line");
            }
            // An empty field removes the member, since FHIR allows no empty strings.
            foreach (var key in structured)
                if (Text(fields[key]).Length > 0) address[key] = Text(fields[key]);
                else if (fields.ContainsKey(key)) address.Remove(key);
        }
        var telecom = next["telecom"] as JsonArray;
        if (telecom == null) { telecom = new JsonArray(); next["telecom"] = telecom; }
        // Only keys present are touched: the first matching entry is updated, or removed on an
        // empty value, and a new entry is added when none matches and the value is non-empty.
        foreach (var (key, system, use) in new[] { ("phone", "phone", "home"), ("mobile", "phone", "mobile"), ("email", "email", "home") })
        {
            if (!fields.ContainsKey(key)) continue;
            JsonObject? row = null;
            foreach (var item in telecom)
                if (item is JsonObject candidate && Text(candidate["system"]) == system && Text(candidate["use"]) == use) { row = candidate; break; }
            var value = Text(fields[key]);
            if (row != null)
            {
                if (value.Length > 0) row["value"] = value; else telecom.Remove(row);
            }
            else if (value.Length > 0) telecom.Add(new JsonObject { ["system"] = system, ["use"] = use, ["value"] = value });
        }
        // FHIR allows no empty array, so telecom is dropped when it holds no entry.
        if (telecom.Count == 0) next.Remove("telecom");
        return next;
    }

    private static JsonObject Preferred(JsonArray array, string use)
    {
        // Adding an entry when the array is empty guarantees a name object to return; otherwise
        // the first entry with the use is returned, else the first entry.
        if (array.Count == 0) array.Add(new JsonObject { ["use"] = use });
        foreach (var item in array)
            if (item is JsonObject row && Text(row["use"]) == use) return row;
        return array[0]!.AsObject();
    }

    /// <summary>
    /// Keeps the text after the last "/_history/", so "Patient/7/_history/3" gives "3" and "3"
    /// stays "3". The result must be 1 to 64 letters, digits, dots or hyphens, else FhirException
    /// is thrown with 409; null becomes "" and fails.
    /// </summary>
    public static string ShortVersion(string value)
    {
        var version = (value ?? "").Split("/_history/").Last();
        if (!Regex.IsMatch(version, @"^[A-Za-z0-9.-]{1,64}$")) throw new FhirException("Patient erneut laden: gültige Version fehlt.", 409);
        return version;
    }
}

public sealed class FhirCall
{
    public string Method;
    public string Url;
    public byte[]? Body;
    public Dictionary<string, string> Headers;
}

public sealed class FhirReply
{
    /// <summary>
    /// Replies default to 200 with an empty body and an empty Location.
    /// </summary>
    public int Status = 200;
    public string Body = "";
    public string Location = "";
}
