using System.Globalization;
using System.Text.Json;

namespace Valdetec.Core.Categories;

/// <summary>Turns a FHIR resource into one <see cref="HealthRecord"/> (R4 and R5 alike).</summary>
/// <remarks>
/// The same code serves every FHIR producer. A resource the client does not recognise — or one
/// whose JSON cannot be read — degrades to its bare identity rather than failing (N2.5): unknown
/// resource types are shown, never dropped.
/// </remarks>
public static class FhirRecords
{
    /// <summary>The external terminology system every FHIR coding names for a test or panel.</summary>
    private const string LoincSystem = "http://loinc.org";
    /// <summary>
    /// Each list is tried in order, so earlier names take precedence.
    /// </summary>
    private static readonly string[] ObservationDates = ["effectiveDateTime", "effectiveInstant", "issued"];
    private static readonly string[] MedicationDates =
        ["authoredOn", "dateWritten", "effectiveDateTime", "dateAsserted", "whenHandedOver", "whenPrepared"];
    private static readonly string[] ConditionDates = ["onsetDateTime", "recordedDate", "dateRecorded", "assertedDate"];
    // `onset` is the Synthea export's own name for the point an allergy began.
    private static readonly string[] AllergyDates = ["onsetDateTime", "onset", "recordedDate", "assertedDate"];
    private static readonly string[] ImmunizationDates = ["occurrenceDateTime", "date"];
    private static readonly string[] ProcedureDates = ["performedDateTime"];
    private static readonly string[] ReportDates = ["effectiveDateTime", "issued"];
    private static readonly string[] NoteDates = ["date", "created", "indexed"];
    private static readonly string[] AnyDates = ["date", "effectiveDateTime", "issued", "recordedDate", "authoredOn"];
    private static readonly string[] WrittenValues = ["valueDateTime", "valueTime"];
    private static readonly string[] DosageLists = ["dosageInstruction", "dosage"];
    private static readonly string[] PartialDates = ["yyyy-MM-dd", "yyyy-MM", "yyyy"];

    /// <summary>Reads one resource, falling back to its bare identity when it cannot be understood.</summary>
    public static HealthRecord Read(string resourceType, string id, ReadOnlyMemory<byte> json, string displayName)
    {
        // displayName is not checked, because both uses go through IsNullOrWhiteSpace; null or
        // blank means the resource's own name is used.
        ArgumentNullException.ThrowIfNull(resourceType);
        ArgumentNullException.ThrowIfNull(id);
        try
        {
            // The JsonElement passed on below is valid only while this document is alive. The
            // whole record is therefore built inside the using, with every string and array copied
            // out. Trailing commas and comments are tolerated. Any other malformed input raises
            // JsonException and ends in the identity-only record.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            var root = document.RootElement;
            // A valid JSON document need not hold a resource at all — a bare string or number is
            // not. Treat that exactly as a resource that could not be read: its bare identity.
            if (root.ValueKind == JsonValueKind.Object) return Read(resourceType, id, root, displayName);
        }
        catch (JsonException)
        {
            // N2.5 — an undecodable resource is shown by identity, never dropped and never fatal.
        }

        // Reached for a root that is not an object and after a JsonException.
        return Unread(resourceType, id, displayName);
    }

    /// <summary>The identity-only fallback, for a resource that could not be understood.</summary>
    private static HealthRecord Unread(string resourceType, string id, string displayName) => new(
        KindOf(resourceType, default),
        resourceType,
        id,
        string.IsNullOrWhiteSpace(displayName) ? resourceType : displayName.Trim(),
        Day: null,
        Moment: null,
        Value: string.Empty,
        Number: null,
        Unit: string.Empty,
        NormalRange: string.Empty,
        NormalLow: null,
        NormalHigh: null,
        Flag: string.Empty,
        Status: string.Empty,
        Detail: string.Empty);

    private static HealthRecord Read(string resourceType, string id, JsonElement root, string displayName)
    {
        var kind = KindOf(resourceType, root);
        var name = string.Empty;
        var value = string.Empty;
        double? amount = null;
        var unit = string.Empty;
        var reference = string.Empty;
        double? referenceMinimum = null, referenceMaximum = null;
        var interpretation = string.Empty;
        var detail = string.Empty;
        // Status starts as the plain status property. Condition, Allergy and Note replace it only
        // when their own status is non-empty.
        var status = Coded(root, "status");
        DateOnly? date = null;
        DateTimeOffset? detailDate = null;

        switch (kind)
        {
            case HealthRecordKind.LabResult or HealthRecordKind.VitalSign or HealthRecordKind.Observation:
                name = Concept(root, "code");
                (value, amount, unit) = ObservationValue(root);
                (reference, referenceMinimum, referenceMaximum) = NormalRange(root);
                interpretation = Coded(root, "interpretation");
                // The comments property comes first, else the first non-empty note text.
                var comment = Text(root, "comments");
                detail = comment.Length > 0 ? comment : NoteText(root);
                (date, detailDate) = Date(root, ObservationDates, "effectivePeriod");
                break;

            case HealthRecordKind.Medication:
                name = MedicationName(root);
                detail = Dosage(root);
                (date, detailDate) = Date(root, MedicationDates, "effectivePeriod");
                break;

            case HealthRecordKind.Condition:
                name = Concept(root, "code");
                var clinicalStatus = Coded(root, "clinicalStatus");
                status = clinicalStatus.Length > 0 ? clinicalStatus : status;
                detail = Coded(root, "verificationStatus");
                (date, detailDate) = Date(root, ConditionDates, "onsetPeriod");
                break;

            case HealthRecordKind.Allergy:
                name = Concept(root, "code");
                // When code names nothing, the substance concept names the allergy.
                if (name.Length == 0) name = Concept(root, "substance");
                var allergyStatus = Coded(root, "clinicalStatus");
                status = allergyStatus.Length > 0 ? allergyStatus : status;
                detail = Reactions(root);
                (date, detailDate) = Date(root, AllergyDates, period: null);
                break;

            case HealthRecordKind.Immunization:
                name = Concept(root, "vaccineCode");
                var lot = Text(root, "lotNumber");
                detail = lot.Length > 0 ? "Lot " + lot : string.Empty;
                (date, detailDate) = Date(root, ImmunizationDates, period: null);
                break;

            case HealthRecordKind.Procedure:
                name = Concept(root, "code");
                (date, detailDate) = Date(root, ProcedureDates, "performedPeriod");
                break;

            case HealthRecordKind.Report:
                name = Concept(root, "code");
                detail = Text(root, "conclusion");
                (date, detailDate) = Date(root, ReportDates, "effectivePeriod");
                break;

            case HealthRecordKind.Note:
                var noteType = Concept(root, "type");
                name = noteType.Length > 0 ? noteType : Text(root, "description");
                var docStatus = Coded(root, "docStatus");
                status = docStatus.Length > 0 ? docStatus : status;
                detail = Text(root, "description");
                (date, detailDate) = Date(root, NoteDates, period: null);
                break;

            case HealthRecordKind.Insurance:
                name = Concept(root, "type");
                // Only the first payor's display is shown. A payor without one leaves the detail
                // empty.
                detail = root.TryGetProperty("payor", out var payors) && First(payors) is { } payor
                    ? Text(payor, "display") : string.Empty;
                (date, detailDate) = Date(root, [], "period");
                break;

            default:
                name = Concept(root, "code");
                (date, detailDate) = Date(root, AnyDates, period: null);
                break;
        }

        // A non-blank display name from the caller overrides whatever the resource names itself.
        // This runs before the identifier check, so that check sees the final name.
        if (!string.IsNullOrWhiteSpace(displayName)) name = displayName.Trim();
        else if (name.Length == 0) name = resourceType;

        // An identifier is computer noise — its value is an opaque token, not a measurement. A
        // unitless number carried under one is never an amount (N2.5).
        if (amount is not null && unit.Length == 0 && IsIdentifier(name)) amount = null;

        // Codes, Panel and Department are filled only for the Observation kinds, and Results only
        // for reports. Every other kind gets empties.
        var results = kind is HealthRecordKind.LabResult or HealthRecordKind.VitalSign or HealthRecordKind.Observation;
        return new HealthRecord(kind, resourceType, id, name, date, detailDate, value, amount, unit,
            reference, referenceMinimum, referenceMaximum, interpretation, status, detail)
        {
            Codes = results ? Loinc(root) : [],
            Panel = results ? Ordered(root) : string.Empty,
            Department = results ? Department(root) : string.Empty,
            Results = kind == HealthRecordKind.Report ? Listed(root) : [],
        };
    }

    /// <summary>
    /// This is a case-insensitive substring match, so "Patient Identifier" and "identifiers" both
    /// count.
    /// </summary>
    private static bool IsIdentifier(string name) => name.Contains("identifier", StringComparison.OrdinalIgnoreCase);

    /// <summary>What a result was ordered for — the display of the first resource behind <c>basedOn</c> that has one.</summary>
    private static string Ordered(JsonElement root)
    {
        // The first reference with a display wins. A lone object counts as one reference.
        if (root.TryGetProperty("basedOn", out var references))
            foreach (var reference in Each(references))
            {
                var display = Text(reference, "display");
                if (display.Length > 0) return display;
            }

        return string.Empty;
    }

    /// <summary>How a result is grouped in the room where it was produced, else blank where nothing says.</summary>
    private static string Department(JsonElement root)
    {
        if (!root.TryGetProperty("category", out var categories)) return string.Empty;
        foreach (var category in Each(categories))
        {
            // A concept coded in the observation-category system names only the KIND of the result
            // (N2.5): a laboratory result is a laboratory result, never a department.
            if (category.TryGetProperty("coding", out var codings)
                && Each(codings).Any(coding => Text(coding, "system").Contains("observation-category", StringComparison.OrdinalIgnoreCase)))
                continue;

            var text = ConceptText(category);
            // Categories with an observation-category coding are skipped, as are the plain kind
            // words. The first remaining text is the department.
            if (text.Length > 0 && !PlainCategories.Contains(text.Trim(), StringComparer.OrdinalIgnoreCase))
                return text.Trim();
        }

        return string.Empty;
    }

    private static readonly string[] PlainCategories =
        ["laboratory", "lab", "vital signs", "vital-signs", "imaging", "exam", "procedure", "survey", "social history", "therapy", "activity"];

    /// <summary>The results a report gathered, in the order the report lists them.</summary>
    private static string[] Listed(JsonElement root)
    {
        if (!root.TryGetProperty("result", out var results)) return [];
        List<string> identifiers = [];
        foreach (var result in Each(results))
        {
            var reference = Text(result, "reference");
            var segments = reference.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var at = Array.IndexOf(segments, "_history");
            // For example, "Observation/abc/_history/2" gives "abc", "Observation/abc" gives "abc"
            // and "#lab1" gives "lab1". A "_history" in the first segment is not read as a version
            // marker. A blank or slash-only reference adds nothing.
            var identifier = (at > 0 ? segments[at - 1] : segments.Length > 0 ? segments[^1] : string.Empty).TrimStart('#');
            if (identifier.Length > 0) identifiers.Add(identifier);
        }

        return [.. identifiers];
    }

    /// <summary>Every LOINC code the concept is coded in — the wire's own terminology, never the display text it travels beside (N2.5).</summary>
    private static string[] Loinc(JsonElement root) =>
        root.TryGetProperty("code", out var concept) && concept.ValueKind == JsonValueKind.Object
            && concept.TryGetProperty("coding", out var codings)
            ? Each(codings)
                .Where(coding => Text(coding, "system") == LoincSystem)
                .Select(coding => Text(coding, "code"))
                .Where(code => code.Length > 0)
                .Distinct()
                .ToArray()
            : [];

    /// <summary>
    /// Resource types match case-sensitively. Any unlisted type becomes Other and takes the default
    /// branch.
    /// </summary>
    private static HealthRecordKind KindOf(string resourceType, JsonElement root) => resourceType switch
    {
        "Observation" => ObservationKind(root),
        "MedicationRequest" or "MedicationOrder" or "MedicationStatement"
            or "MedicationDispense" or "MedicationAdministration" => HealthRecordKind.Medication,
        "Condition" => HealthRecordKind.Condition,
        "AllergyIntolerance" => HealthRecordKind.Allergy,
        "Immunization" => HealthRecordKind.Immunization,
        "Procedure" => HealthRecordKind.Procedure,
        "DiagnosticReport" => HealthRecordKind.Report,
        "DocumentReference" => HealthRecordKind.Note,
        "Coverage" => HealthRecordKind.Insurance,
        _ => HealthRecordKind.Other,
    };

    /// <summary>Lab results and vital signs travel as Observations; the category is what tells them apart.</summary>
    private static HealthRecordKind ObservationKind(JsonElement root)
    {
        // Unread passes a default JsonElement, whose kind is Undefined. TryGetProperty would throw
        // on it, so this guard makes an unreadable Observation come out as a plain Observation.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("category", out var categories))
            return HealthRecordKind.Observation;

        foreach (var category in Each(categories))
        foreach (var word in ConceptWords(category))
        {
            // Hyphens become spaces, so the code "vital-signs" and the display "Vital Signs" match
            // alike. The first matching word, in category order, decides the kind.
            var text = word.Replace('-', ' ').Trim();
            if (text.Equals("laboratory", StringComparison.OrdinalIgnoreCase)
                || text.Equals("lab", StringComparison.OrdinalIgnoreCase)) return HealthRecordKind.LabResult;
            if (text.Equals("vital signs", StringComparison.OrdinalIgnoreCase)) return HealthRecordKind.VitalSign;
        }

        return HealthRecordKind.Observation;
    }

    /// <summary>The value of an observation however the producer chose to carry it: number, text, code, flag, range or components.</summary>
    private static (string Text, double? Amount, string Unit) ObservationValue(JsonElement root)
    {
        // The value must be a finite JSON number. A valueQuantity without one falls through to the
        // other value forms below. Representation is the raw JSON text, so "5.0" shows as "5.0",
        // not "5". A unitless 8-digit yyyyMMdd value shows as yyyy-MM-dd and carries no amount.
        if (root.TryGetProperty("valueQuantity", out var quantity) && Quantity(quantity) is { } measured)
        {
            // Some producers carry a point in time in valueQuantity.value, with the unit left empty
            // — never the analyte's measurement (N2.5). A bare 8- or 14-digit number is read as the
            // calendar date it writes; any other unitless quantity shows as it was given.
            if (measured.Unit.Length == 0 && WrittenDate(measured.Representation) is { } when)
                return (when, null, string.Empty);

            var comparator = Text(quantity, "comparator");
            // With comparator "<", value 5 and unit "mg/dL", this shows "<5 mg/dL" with no amount.
            // With no comparator and no unit it shows "5" and keeps 5 as the amount.
            var showing = (comparator + measured.Representation + " " + measured.Unit).Trim();
            // A result carried only as a comparison is a detection limit, not a measured amount.
            return (showing, comparator.Length == 0 ? measured.Amount : null, measured.Unit);
        }

        var text = Text(root, "valueString");
        if (text.Length > 0) return (text, null, string.Empty);

        var concept = Concept(root, "valueCodeableConcept");
        if (concept.Length > 0) return (concept, null, string.Empty);

        if (root.TryGetProperty("valueBoolean", out var boolean)
            && boolean.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return (boolean.GetBoolean() ? "Yes" : "No", null, string.Empty);

        if (root.TryGetProperty("valueInteger", out var integer) && integer.ValueKind == JsonValueKind.Number)
            return (integer.GetRawText(), integer.TryGetDouble(out var number) ? number : null, string.Empty);

        if (root.TryGetProperty("valueRange", out var range) && range.ValueKind == JsonValueKind.Object)
        {
            var low = range.TryGetProperty("low", out var bottom) && Quantity(bottom) is { } floor
                ? floor.Representation + " " + floor.Unit : string.Empty;
            var high = range.TryGetProperty("high", out var top) && Quantity(top) is { } ceiling
                ? ceiling.Representation + " " + ceiling.Unit : string.Empty;
            // A low of 2 mg with no high shows "2 mg", because the trim strips the dangling dash.
            // A valueRange is final even when it shows nothing: the later forms are then not
            // consulted.
            return ((low.Trim() + " – " + high.Trim()).Trim(' ', '–'), null, string.Empty);
        }

        foreach (var written in WrittenValues)
        {
            var when = Text(root, written);
            if (when.Length > 0) return (when, null, string.Empty);
        }

        if (root.TryGetProperty("component", out var components))
        {
            List<string> parts = [];
            foreach (var component in Each(components))
            {
                // Each component is read through this same chain of value forms, but its amount is
                // dropped, so a multi-component result never carries an amount. Example: "Systolic
                // 120 mmHg, Diastolic 80 mmHg".
                var showing = ObservationValue(component).Text;
                if (showing.Length == 0) continue;
                var label = Concept(component, "code");
                parts.Add(label.Length == 0 ? showing : label + " " + showing);
            }

            if (parts.Count > 0) return (string.Join(", ", parts), null, string.Empty);
        }

        return (Concept(root, "dataAbsentReason"), null, string.Empty);
    }

    /// <summary>The reference interval a result is read against, as shown and as its numeric bounds.</summary>
    private static (string Text, double? Low, double? High) NormalRange(JsonElement root)
    {
        // Only the first referenceRange is read. A lone object in place of the array counts as
        // that first entry.
        if (!root.TryGetProperty("referenceRange", out var ranges) || First(ranges) is not { } range)
            return (string.Empty, null, null);

        var bottom = range.TryGetProperty("low", out var floor) ? Quantity(floor) : null;
        var top = range.TryGetProperty("high", out var ceiling) ? Quantity(ceiling) : null;
        // The unit comes from the high bound when it has one, else from the low. A low of 3.5 and
        // a high of 5.0 mmol/L show "3.5 – 5.0 mmol/L"; a low of 40 alone shows "≥ 40 mg/dL".
        var unit = top?.Unit is { Length: > 0 } highUnit ? highUnit : bottom?.Unit ?? string.Empty;
        var shown = bottom is { } lower && top is { } upper ? lower.Representation + " – " + upper.Representation + " " + unit
            : bottom is { } onlyLower ? "≥ " + onlyLower.Representation + " " + unit
            : top is { } onlyUpper ? "≤ " + onlyUpper.Representation + " " + unit
            : Text(range, "text");
        // A range stated only as text yields whatever bounds that text itself states.
        if (bottom is null && top is null)
        {
            var (low, high) = TextBounds(shown);
            return (shown, low, high);
        }

        // Structured bounds always come from the quantities, never from the text.
        return (shown.Trim(), bottom?.Amount, top?.Amount);
    }

    /// <summary>What a plain reference-range <i>string</i> states about its own result, in the number line a value is read against.</summary>
    /// <remarks>
    /// Producers state a range either structurally — <c>low</c>/<c>high</c> — or only as a
    /// <c>text</c> (<c>"&lt;40"</c>, <c>"23 - 46"</c>). The text is parsed into the same bounds
    /// the structural reading yields. The parse is deliberately closed: text with no recognisable
    /// comparison or band yields no bound at all.
    /// </remarks>
    internal static (double? Low, double? High) TextBounds(string text)
    {
        // A comparison written out as "< OR = 40" reads as "<=40"; spaces carry no meaning.
        var condensed = text.Trim()
            .Replace(" OR =", "=", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        // Blank text, including a range that gives neither bounds nor text, yields no bounds.
        if (condensed.Length == 0) return (null, null);

        var invariant = CultureInfo.InvariantCulture;

        // Strict and inclusive signs give the same bound: "<40" and "<=40" both give a high of 40,
        // and ">=0.5" gives a low of 0.5. A sign followed by anything but a plain decimal falls
        // through to the band check.
        foreach (var (sign, isUpper) in BoundSigns)
            if (condensed.StartsWith(sign, StringComparison.Ordinal) && Written(condensed[sign.Length..], out var boundary))
                return isUpper ? (null, (double?)boundary) : ((double?)boundary, null);

        // A band "23 - 46" / "8.0-30.0": wherever its single hyphen falls — a signed value has
        // none before it, so the hyphen is the band's own separator, and the printed order holds.
        var separator = condensed.IndexOf('-', StringComparison.Ordinal);
        // "23-46" gives (23, 46) and "8.0-30.0" gives (8, 30). A second hyphen, a leading hyphen,
        // or a reversed or equal pair such as "46-23" or "5-5" yields no bounds. AllowDecimalPoint
        // accepts no sign, thousands separator or exponent, so a negative bound never parses.
        if (separator > 0 && condensed.IndexOf('-', separator + 1) < 0
            && Written(condensed[..separator], out var bandLow) && Written(condensed[(separator + 1)..], out var bandHigh)
            && bandHigh > bandLow)
            return (bandLow, bandHigh);

        return (null, null);

        // IsFinite rejects a digit run long enough to parse as infinity.
        bool Written(string written, out double number)
            => double.TryParse(written, NumberStyles.AllowDecimalPoint, invariant, out number) && double.IsFinite(number);
    }

    /// <summary>The comparisons a printed range states its own bound by, before any band they might belong to.</summary>
    private static readonly (string Sign, bool IsUpper)[] BoundSigns =
    [
        ("<=", true), ("≤", true), ("<", true), (">=", false), ("≥", false), (">", false),
    ];

    /// <summary>
    /// The order is the coded medication, then a reference's display, then the first contained
    /// Medication with a name.
    /// </summary>
    private static string MedicationName(JsonElement root)
    {
        var name = Concept(root, "medicationCodeableConcept");
        if (name.Length > 0) return name;

        if (root.TryGetProperty("medicationReference", out var reference) && Text(reference, "display") is { Length: > 0 } display)
            return display;

        // Synthea inlines the drug it has to name instead of referring to one.
        if (root.TryGetProperty("contained", out var contained))
            foreach (var resource in Each(contained))
            {
                if (Text(resource, "resourceType") != "Medication") continue;
                var inner = Concept(resource, "code");
                if (inner.Length > 0) return inner;
            }

        return string.Empty;
    }

    private static string Dosage(JsonElement root)
    {
        // dosageInstruction is searched before dosage. The first instruction with text, across
        // both lists, wins.
        foreach (var list in DosageLists)
            if (root.TryGetProperty(list, out var dosage))
                foreach (var instruction in Each(dosage))
                {
                    var text = Text(instruction, "text");
                    if (text.Length > 0) return text;
                }

        return string.Empty;
    }

    private static string Reactions(JsonElement root)
    {
        List<string> reactions = [];
        if (root.TryGetProperty("reaction", out var entries))
            foreach (var entry in Each(entries))
            {
                if (!entry.TryGetProperty("manifestation", out var manifestations)) continue;
                foreach (var manifestation in Each(manifestations))
                {
                    var text = ConceptText(manifestation);
                    // Reactions are de-duplicated case-insensitively across all entries, in
                    // first-seen order. Criticality is always added last, as in "Hives, Rash,
                    // criticality high".
                    if (text.Length > 0 && !reactions.Contains(text, StringComparer.OrdinalIgnoreCase)) reactions.Add(text);
                }
            }

        var criticality = Text(root, "criticality");
        if (criticality.Length > 0) reactions.Add("criticality " + criticality);
        return string.Join(", ", reactions);
    }

    private static string NoteText(JsonElement root)
    {
        if (root.TryGetProperty("note", out var notes))
            foreach (var note in Each(notes))
            {
                var text = Text(note, "text");
                if (text.Length > 0) return text;
            }

        return string.Empty;
    }

    /// <summary>The calendar day a record places itself on, and the point in time where one was carried.</summary>
    /// <remarks>
    /// Producers differ in which property they date a record by, so each kind names its own
    /// candidates in order; the start of a period is the last resort.
    /// </remarks>
    private static (DateOnly? Date, DateTimeOffset? Exact) Date(JsonElement root, string[] properties, string? period)
    {
        // The first candidate that parses wins, and a candidate present but unparseable is
        // skipped. The period's start is read only when no candidate parses. Insurance passes no
        // candidates, so it is dated by period.start alone.
        foreach (var property in properties)
        {
            var (day, instant) = ParseDate(Text(root, property));
            if (day is not null) return (day, instant);
        }

        if (period is not null && root.TryGetProperty(period, out var span)
            && ParseDate(Text(span, "start")) is { Date: not null } bounded)
            return (bounded.Date, bounded.Exact);

        return (null, null);
    }

    /// <summary>The calendar day a FHIR date or dateTime writes, and the parsed instant where one was given.</summary>
    /// <remarks>
    /// FHIR writes dates loosely: a year, a year and a month, a complete day, or that day and a
    /// time. Each is kept at its own precision rather than padded, because a moment that was only
    /// ever recorded as a year must never be presented as the day it did not happen.
    /// </remarks>
    internal static (DateOnly? Date, DateTimeOffset? Exact) ParseDate(string text)
    {
        text = text.Trim();
        // Only the length picks the format: 4 characters try yyyy, 7 try yyyy-MM and 10 try
        // yyyy-MM-dd. The missing month or day comes back as 1, and no instant is returned. Any
        // other text of 10 characters or fewer is rejected; only longer text reaches
        // DateTimeOffset.TryParse.
        var invariant = CultureInfo.InvariantCulture;
        // A day only claims a day, and nothing is padded.
        foreach (var format in PartialDates)
            if (text.Length == format.Length && DateOnly.TryParseExact(text, format, invariant,
                DateTimeStyles.None, out var day))
                return (day, null);

        // A timezone the producer wrote is honoured; one it omitted is read as local time. The
        // day is the one the producer's own clock wrote.
        if (text.Length <= "yyyy-MM-dd".Length
            || !DateTimeOffset.TryParse(text, invariant, DateTimeStyles.AssumeLocal, out var moment))
            return (null, null);

        // moment.DateTime is the clock time in the written offset, not a converted one. So 23:30
        // at -05:00 stays on the day it was written rather than moving to the next UTC day.
        return (DateOnly.FromDateTime(moment.DateTime), moment);
    }

    /// <summary>A bare 8- or 14-digit run, read as the calendar date or date and time it writes.</summary>
    /// <remarks>
    /// A written date must name a real place in time. A run that names no real date, or whose year
    /// lies outside 1900–2100, writes no date at all (N2.5).
    /// </remarks>
    internal static string? WrittenDate(string digits)
    {
        // Only ASCII digits count, and the text is the raw JSON number. A value written with a
        // decimal point or an exponent therefore never qualifies. The exact-format parse rejects
        // month 13 or day 32; such a run, or one with its year out of range, is shown as the
        // number it was given.
        if (digits.Length is not (8 or 14) || !digits.All(char.IsAsciiDigit)) return null;
        var invariant = CultureInfo.InvariantCulture;
        if (digits.Length == 8)
            return DateOnly.TryParseExact(digits, "yyyyMMdd", invariant, DateTimeStyles.None, out var day)
                && day.Year is >= 1900 and <= 2100 ? day.ToString("yyyy-MM-dd", invariant) : null;

        return DateTime.TryParseExact(digits, "yyyyMMddHHmmss", invariant, DateTimeStyles.None, out var moment)
            && moment.Year is >= 1900 and <= 2100 ? moment.ToString("yyyy-MM-dd HH:mm:ss", invariant) : null;
    }

    private static (double Amount, string Representation, string Unit)? Quantity(JsonElement quantity)
    {
        // A quoted "5" is not a number, so it makes no quantity.
        if (quantity.ValueKind != JsonValueKind.Object
            || !quantity.TryGetProperty("value", out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out var amount)
            || !double.IsFinite(amount)) return null;
        // The unit as printed, else its code.
        var text = Text(quantity, "unit");
        // The printed unit is preferred over its code.
        var unit = text.Length > 0 ? text : Text(quantity, "code");
        return (amount, value.GetRawText(), unit);
    }

    private static string Coded(JsonElement parent, string property)
    {
        // A plain string status such as "final" is returned as it stands. Otherwise the first
        // concept with any display text wins.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(property, out var value)) return string.Empty;
        if (value.ValueKind == JsonValueKind.String) return value.GetString() ?? string.Empty;
        foreach (var concept in Each(value)) if (ConceptText(concept) is { Length: > 0 } text) return text;
        return string.Empty;
    }

    private static string Concept(JsonElement parent, string property)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(property, out var value)) return string.Empty;
        return ConceptText(value);
    }

    /// <summary>The display a concept reads as: its text, else its first display, else the bare code.</summary>
    private static string ConceptText(JsonElement concept)
    {
        if (concept.ValueKind != JsonValueKind.Object) return string.Empty;
        var text = Text(concept, "text");
        if (text.Length > 0) return text;

        if (concept.TryGetProperty("coding", out var codings))
        {
            // Every display across the codings is tried before any code. So a display on the
            // second coding beats a code on the first.
            foreach (var coding in Each(codings))
            {
                var display = Text(coding, "display");
                if (display.Length > 0) return display;
            }

            foreach (var coding in Each(codings))
            {
                var code = Text(coding, "code");
                if (code.Length > 0) return code;
            }
        }

        return string.Empty;
    }

    /// <summary>Everything a concept names itself by, wherever the producer chose to write it.</summary>
    private static IEnumerable<string> ConceptWords(JsonElement concept)
    {
        // Unlike ConceptText, this yields codes as well as text and displays. That lets a category
        // code such as "vital-signs" match whatever its display says.
        if (concept.ValueKind != JsonValueKind.Object) yield break;
        if (Text(concept, "text") is { Length: > 0 } text) yield return text;
        if (concept.TryGetProperty("coding", out var codings))
            foreach (var coding in Each(codings))
            {
                if (Text(coding, "code") is { Length: > 0 } code) yield return code;
                if (Text(coding, "display") is { Length: > 0 } display) yield return display;
            }
    }

    private static string Text(JsonElement parent, string property)
    {
        // TryGetProperty throws on a non-object element, hence the kind check. A number or boolean
        // in a text slot reads as empty, and the result is trimmed.
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String) return string.Empty;
        return (value.GetString() ?? string.Empty).Trim();
    }

    private static IEnumerable<JsonElement> Each(JsonElement value)
    {
        // A single object stands in for a one-element array. Strings, numbers and nulls yield
        // nothing.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) yield return item;
        else if (value.ValueKind == JsonValueKind.Object)
            yield return value;
    }

    /// <summary>
    /// This is nullable so that an empty array gives null rather than a default element, which
    /// throws on use.
    /// </summary>
    private static JsonElement? First(JsonElement value) => Each(value).Select(element => (JsonElement?)element).FirstOrDefault();
}
