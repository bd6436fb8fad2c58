/*
 * Reads the user's Health profile from a SQLite key_value_secure table and from a medical ID
 * archive, and turns both into export attributes or labelled page rows. LoadAsync queries the
 * profile rows with an empty domain and the Health app's name row, and sends each profile row
 * through Set. Set either fills a typed property or keeps the pair as text in _unread.
 * MeAttributes and Rows read those properties afterwards, and Rows also lists the unread pairs.
 * MedicalId is static and separate: it parses a byte array as a keyed archive and builds rows
 * straight from it.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Valdetec.Core.Plist;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The user's own Health profile: the name, the birthday, the characteristics,
/// the body measurements, and the medical ID.
/// </summary>
internal sealed class HealthProfile
{
    /// <summary>
    /// Both values serve as query parameters and then tell the rows apart in the read loop: 101
    /// holds the characteristics, and 102 holds only the app's NameKey row.
    /// </summary>
    private const long ProfileCategory = 101;
    private const long AppCategory = 102;

    /// <summary>
    /// Keys that Set did not recognise, or whose value had the wrong type for its key, kept as
    /// invariant text so Rows can still show them; HasAny counts them as found data.
    /// </summary>
    private readonly List<(string Field, string Value)> _unread = [];

    /// <summary>
    /// Private, so instances only come from Empty or from LoadAsync.
    /// </summary>
    private HealthProfile()
    {
    }

    /// <summary>
    /// A profile with nothing in it.
    /// </summary>
    internal static HealthProfile Empty { get; } = new HealthProfile();

    /// <summary>
    /// The user's name as set in the Health app.
    /// </summary>
    internal string? Name { get; private set; }
    /// <summary>
    /// Taken from seconds since 2001-01-01 UTC; the long characteristics below are raw codes that
    /// MeAttributes and Rows map to words.
    /// </summary>
    internal DateOnly? BirthDate { get; private set; }
    internal long? Sex { get; private set; }
    internal long? BloodType { get; private set; }
    internal long? SkinType { get; private set; }
    internal long? WheelchairUse { get; private set; }
    internal long? HeartRateMedications { get; private set; }
    /// <summary>
    /// Stored values that Measure converts through the unit chosen for the page.
    /// </summary>
    internal double? HeightMeters { get; private set; }
    internal double? WeightKilograms { get; private set; }
    internal double? LeanMassKilograms { get; private set; }

    /// <summary>
    /// Whether anything was found.
    /// </summary>
    internal bool HasAny
        => Name is not null || BirthDate is not null || Sex is not null || BloodType is not null
            || SkinType is not null || WheelchairUse is not null || HeartRateMedications is not null
            || HeightMeters is not null || WeightKilograms is not null || LeanMassKilograms is not null
            || _unread.Count > 0;

    /// <summary>
    /// Cancellation surfaces as an exception, because only SqliteException is caught below.
    /// </summary>
    internal static async Task<HealthProfile> LoadAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var profile = new HealthProfile();
        // A database without the table yields an empty profile instead of a failing query.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "key_value_secure").ConfigureAwait(false))
        {
            return profile;
        }

        try
        {
            using var command = connection.CreateCommand();
            // Ordering by category puts every profile row before the name row, and ordering by key
            // puts _unread in key order; a repeated key overwrites the earlier property value.
            command.CommandText = """
                SELECT category, key, value
                FROM key_value_secure
                WHERE (category = $profile AND domain = '') OR (category = $app AND domain = 'com.apple.Health' AND key = 'NameKey')
                ORDER BY category, key
                """;
            command.Parameters.AddWithValue("$profile", ProfileCategory);
            command.Parameters.AddWithValue("$app", AppCategory);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows with a null key or value are skipped, so Set never receives DBNull.
                if (reader.IsDBNull(1) || reader.IsDBNull(2))
                {
                    continue;
                }

                var value = reader.GetValue(2)!;
                // A name row whose value is not a byte array, or does not parse, leaves Name null.
                if (reader.GetInt64(0) == AppCategory)
                {
                    // Only the shared name is wanted, and it is stored as an archive.
                    profile.Name = value is byte[] archive ? FullName(archive) : null;
                    continue;
                }

                profile.Set(reader.GetString(1), value);
            }
        }
        catch (SqliteException)
        {
            // A fresh profile discards anything set before the error, so callers never get a
            // half-read profile.
            return new HealthProfile();
        }

        return profile;
    }

    private void Set(string key, object value)
    {
        // integer is set only for a long. real accepts a finite double or a widened long. So a
        // birthdate stored as whole seconds still matches, while a sex code stored as a double
        // falls through to _unread.
        var integer = value as long?;
        var real = value switch
        {
            double number when double.IsFinite(number) => (double?)number,
            long number => number,
            _ => null,
        };
        switch (key)
        {
            // The bound keeps AddSeconds inside DateTimeOffset's range (1e11 s is about 3,170
            // years). For example, -31,622,400 (366 days) gives 2000-01-01. An out-of-range value
            // falls through to _unread.
            case "birthdate" when real is { } seconds && Math.Abs(seconds) < 1e11:
                BirthDate = DateOnly.FromDateTime(AppleEpoch.AddSeconds(seconds).UtcDateTime);
                return;
            case "sex" when integer is not null:
                Sex = integer;
                return;
            case "blood_type" when integer is not null:
                BloodType = integer;
                return;
            case "fitzpatrick_skin_type" when integer is not null:
                SkinType = integer;
                return;
            case "wheelchair_use" when integer is not null:
                WheelchairUse = integer;
                return;
            case "cardio_fitness_medications_use" when integer is not null:
                HeartRateMedications = integer;
                return;
            case "height" when real is not null:
                HeightMeters = real;
                return;
            case "body_mass" when real is not null:
                WeightKilograms = real;
                return;
            case "lean_body_mass" when real is not null:
                LeanMassKilograms = real;
                return;
        }

        // Reached by unknown keys and by known keys with an unusable value. Byte arrays are shown
        // only by length, and numbers are formatted invariantly, so 1.5 becomes "1.5".
        _unread.Add((key, value switch
        {
            byte[] archive => string.Create(CultureInfo.InvariantCulture, $"({archive.Length} bytes of data)"),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        }));
    }

    /// <summary>
    /// The user's name as written in the Health app, or null when it is unset.
    /// </summary>
    private static string? FullName(byte[] bytes)
    {
        // An unparseable archive gives a null name, not an error.
        var archive = MessagePayloads.KeyedArchive.TryParse(bytes);
        if (archive is null)
        {
            return null;
        }

        // Only non-blank parts are joined: first "Ana" with a blank last name gives "Ana", and two
        // blanks give "" and then null.
        var name = string.Join(' ', new[]
        {
            archive.Text(archive.Member(archive.Root, "FirstNameKey")),
            archive.Text(archive.Member(archive.Root, "LastNameKey")),
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
        return name.Length == 0 ? null : name;
    }

    /* HealthKit characteristics. */

    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Each array is indexed by the stored code, and index 0 is the unset entry that Named falls
    /// back to when the value is null.
    /// </summary>
    private static readonly string[] BloodTypes =
        ["NotSet", "APositive", "ANegative", "BPositive", "BNegative", "ABPositive", "ABNegative", "OPositive", "ONegative"];
    private static readonly string[] BloodTypeWords =
        ["Not set", "A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-"];
    private static readonly string[] SkinTypes = ["NotSet", "I", "II", "III", "IV", "V", "VI"];
    private static readonly string[] Sexes = ["NotSet", "Female", "Male", "Other"];

    /// <summary>
    /// The profile as a health export records it in its <c>&lt;Me&gt;</c>
    /// element: the birthday as a date, and every other characteristic as its
    /// HealthKit enumeration. An unset birthday is written as an empty value.
    /// </summary>
    internal string MeAttributes()
    {
        // With nothing loaded, this writes DateOfBirth="" and HKBiologicalSexNotSet,
        // HKBloodTypeNotSet and HKFitzpatrickSkinTypeNotSet, because Named returns names[0] for
        // null, and the medications attribute becomes "None".
        return string.Create(CultureInfo.InvariantCulture,
            $"HKCharacteristicTypeIdentifierDateOfBirth=\"{BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}\""
            + $" HKCharacteristicTypeIdentifierBiologicalSex=\"HKBiologicalSex{Named(Sexes, Sex)}\""
            + $" HKCharacteristicTypeIdentifierBloodType=\"HKBloodType{Named(BloodTypes, BloodType)}\""
            + $" HKCharacteristicTypeIdentifierFitzpatrickSkinType=\"HKFitzpatrickSkinType{Named(SkinTypes, SkinType)}\""
            + $" HKCharacteristicTypeIdentifierCardioFitnessMedicationsUse=\"{MedicationsCode()}\"");
    }

    /// <summary>
    /// The heart rate medications characteristic as the export writes it:
    /// "None" where nothing or zero was stored, otherwise its code.
    /// </summary>
    private string MedicationsCode() => HeartRateMedications switch
    {
        0 or null => "None",
        2 => "BETA_BLOCKERS",
        long other => other.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The birthday as the characteristics preview writes it, e.g. "Sep 12, 1972".
    /// </summary>
    internal string BirthDateWords => BirthDate?.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The profile as labelled rows for the page: the characteristics are
    /// spelled out, and the measurements follow the sample rows' unit toggle.
    /// </summary>
    internal List<(string Field, string Value)> Rows(bool metric)
    {
        // The local Add drops null or empty values, so an unset field produces no row.
        var rows = new List<(string Field, string Value)>();
        void Add(string field, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                rows.Add((field, value));
            }
        }

        Add("Name", Name);
        Add("Date of birth", BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Sex is known to be non-null here, so an out-of-range code such as 7 comes back from
        // Named as "7", and Words leaves it as it is.
        Add("Sex", Sex is { } sex ? Words(Named(Sexes, sex)) : null);
        // A code outside the table, such as 12, becomes "Code 12".
        Add("Blood type", BloodType is { } blood ? (blood >= 0 && blood < BloodTypeWords.Length ? BloodTypeWords[blood] : Code(blood)) : null);
        Add("Skin type (Fitzpatrick)", SkinType is { } skin ? Words(Named(SkinTypes, skin)) : null);
        Add("Uses a wheelchair", WheelchairUse is { } wheelchair ? wheelchair switch
        {
            0 => "Not set",
            1 => "No",
            2 => "Yes",
            _ => Code(wheelchair),
        } : null);
        Add("Medicines that affect heart rate", HeartRateMedications is { } medication ? medication switch
        {
            0 => "None",
            2 => "Beta blockers",
            _ => Code(medication),
        } : null);
        // When Find returns null, the label carries no unit and Measure returns null, so the row
        // is dropped.
        Add(Measured("Height", Valdetec.Core.Categories.HealthDataTypes.Find(2), metric),
            Measure(Valdetec.Core.Categories.HealthDataTypes.Find(2), HeightMeters, metric));
        Add(Measured("Weight", Valdetec.Core.Categories.HealthDataTypes.Find(3), metric),
            Measure(Valdetec.Core.Categories.HealthDataTypes.Find(3), WeightKilograms, metric));
        Add(Measured("Lean body mass", Valdetec.Core.Categories.HealthDataTypes.Find(4), metric),
            Measure(Valdetec.Core.Categories.HealthDataTypes.Find(4), LeanMassKilograms, metric));
        // Unrecognised keys come last, in the order Set collected them.
        foreach (var unread in _unread)
        {
            Add($"{unread.Field} (as stored)", unread.Value);
        }

        return rows;
    }

    /// <summary>
    /// An in-range code gives its name, an out-of-range one its invariant number (Sexes with -1
    /// gives "-1"), and null gives names[0].
    /// </summary>
    private static string Named(string[] names, long? value)
        => value is { } index && index >= 0 && index < names.Length ? names[index] : value?.ToString(CultureInfo.InvariantCulture) ?? names[0];

    private static string Words(string name) => name switch
    {
        "NotSet" => "Not set",
        _ => name,
    };

    private static string Code(long value)
        => $"Code {value.ToString(CultureInfo.InvariantCulture)}";

    private static string Measured(string field, Valdetec.Core.Categories.HealthDataType? type, bool metric)
        => type is null ? field : $"{field} ({type.UnitFor(metric).Unit})";

    /// <summary>
    /// The converted value is rounded to two places, and "0.##" drops trailing zeros: 1.756 gives
    /// "1.76", and 70.0 gives "70".
    /// </summary>
    private static string? Measure(Valdetec.Core.Categories.HealthDataType? type, double? stored, bool metric)
        => type is not null && stored is { } value
            ? Math.Round(type.UnitFor(metric).Convert(value), 2).ToString("0.##", CultureInfo.InvariantCulture)
            : null;

    /* The medical ID. */

    /// <summary>
    /// The bounds within which a medical ID is parsed.
    /// </summary>
    private static readonly Valdetec.Core.Plist.PlistLimits MedicalIdLimits = new()
    {
        MaxBytes = 32L * 1024 * 1024,
        MaxDepth = 32,
        MaxObjects = 200_000,
    };

    /// <summary>
    /// The medical ID as page rows: what a lock-screen medical ID shows. The
    /// file is an NSKeyedArchiver property list.
    /// </summary>
    /// <remarks>
    /// Blood type is spelled out; the organ donor flag is shown as stored.
    /// </remarks>
    internal static List<(string Field, string Value)> MedicalId(byte[]? file)
    {
        // A null file or an archive without a root yields an empty list.
        var rows = new List<(string Field, string Value)>();
        if (file is null)
        {
            return rows;
        }

        var archive = MessagePayloads.KeyedArchive.TryParse(file, MedicalIdLimits);
        if (archive?.Root is null)
        {
            return rows;
        }

        // Unlike the Add in Rows, this one also drops whitespace-only values and trims what it
        // keeps.
        void Add(string field, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                rows.Add((field, value.Trim()));
            }
        }

        // The archive's own field names: HealthKit's medical ID keys.
        PlistValue? Field(string name) => archive.Member(archive.Root, "HKMedicalIDData" + name + "Key");

        // Field builds the archive key, so "Name" looks up HKMedicalIDDataNameKey.
        Add("Name", archive.Text(Field("Name")));
        var birthdate = Field("GregorianBirthdate");
        // All three parts must be present and within range, but the day is not checked against its
        // month. Year 1972, month 9 and day 12 give "1972-09-12".
        if (archive.Integer(archive.Member(birthdate, "NS.year")) is { } year and > 0 and < 10_000
            && archive.Integer(archive.Member(birthdate, "NS.month")) is { } month and >= 1 and <= 12
            && archive.Integer(archive.Member(birthdate, "NS.day")) is { } day and >= 1 and <= 31)
        {
            Add("Date of birth", FormattableString.Invariant($"{year:0000}-{month:00}-{day:00}"));
        }

        Add("Medical conditions", archive.Text(Field("MedicalConditions")));
        Add("Medical notes", archive.Text(Field("MedicalNotes")));
        Add("Allergies and reactions", archive.Text(Field("AllergyInfo")));
        Add("Medications", archive.Text(Field("MedicationInfo")));

        // Code 0 and negative codes produce no row, and codes of 9 or more produce "Code n".
        if (archive.Integer(Field("BloodType")) is { } blood && blood > 0)
        {
            Add("Blood type", blood < BloodTypeWords.Length ? BloodTypeWords[blood] : Code(blood));
        }

        // Only a non-zero flag is shown, as its raw number.
        if (archive.Integer(Field("IsOrganDonor")) is { } donor && donor != 0)
        {
            Add("Organ donor (as stored)", donor.ToString(CultureInfo.InvariantCulture));
        }

        // Quantity returns null when no number is found, and that removes the row.
        Add("Height", Quantity(archive, Field("Height")));
        Add("Weight", Quantity(archive, Field("Weight")));
        Add("Primary language", archive.Text(Field("PrimaryLanguageCode")));

        // The counter rises only for kept contacts, so a skipped entry leaves no gap in the
        // numbering.
        var contact = 0;
        foreach (var person in archive.List(Field("EmergencyContacts")) ?? Array.Empty<PlistValue>())
        {
            var name = archive.Text(archive.Member(person, "HKEmergencyContactNameKey"));
            var number = archive.Text(archive.Member(person, "HKEmergencyContactPhoneNumberKey"));
            var relation = archive.Text(archive.Member(person, "HKEmergencyContactRelationshipKey"));
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(number))
            {
                continue;
            }

            contact++;
            // Name "Sam", relation "Brother" and number "555" give "Sam (Brother): 555". With no
            // name, the leading space of " (Brother)" is trimmed by Add.
            var who = string.IsNullOrWhiteSpace(relation) ? name ?? string.Empty : $"{name} ({relation})";
            Add($"Emergency contact {contact}", string.IsNullOrWhiteSpace(number) ? who : $"{who}: {number}");
        }

        // Conditions, allergies and medications lists are held in a shape
        // Valdetec does not read yet: present here so the page says they
        // exist, but never guessed at.
        foreach (var (name, field) in (ReadOnlySpan<(string Name, string Field)>)
            [("ConditionsList", "Conditions list"), ("AllergiesList", "Allergies list"), ("MedicationsList", "Medications list")])
        {
            // Only the key's presence is checked; its contents are not read.
            if (Field(name) is not null)
            {
                Add(field, "Present in the Medical ID, in a form Valdetec does not read yet.");
            }
        }

        return rows;
    }

    /// <summary>
    /// An HKQuantity archive: a number and the name of its unit.
    /// </summary>
    private static string? Quantity(MessagePayloads.KeyedArchive archive, PlistValue? quantity)
    {
        // Without a number there is no row, even when a unit exists.
        if (HealthPayloads.Value(archive, quantity) is not { } amount)
        {
            return null;
        }

        // Trim removes the trailing space when the unit text is empty.
        return (HealthPayloads.General(amount) + " " + HealthPayloads.Unit(archive, quantity)).Trim();
    }
}
