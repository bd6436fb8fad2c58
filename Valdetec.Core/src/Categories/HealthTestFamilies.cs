namespace Valdetec.Core.Categories;

/// <summary>What family a lab panel or result component belongs to, and the order the families are shown in.</summary>
/// <remarks>
/// <para>A family is recognised by its abbreviations, which must stand as whole words of a name, and by its
/// spelled-out terms, which may appear anywhere in it, so a short code does not match inside a longer word.
/// Families are tried in a fixed order and the first one that matches decides.</para>
/// </remarks>
public static class HealthTestFamilies
{
    public const string OtherTests = "Other tests";

    /// <summary>
    /// Order matters because the first match wins. Diabetes comes before Blood count, so HEMOGLOBIN
    /// A1C lands in Diabetes through its HEMOGLOBIN A1 term before Blood count's HEMOGLOBIN word is
    /// tried. Urine comes before Liver, so MICROALBUMIN never falls to Liver's ALBUMIN.
    /// </summary>
    private static readonly Family[] Tried = new[]
    {
        new Family(HealthChartGroup.HeartTests, "Echocardiogram", new[] { "TTE", "TEE" }, new[] { "ECHO" }),
        new Family(HealthChartGroup.HeartTests, "ECG", new[] { "ECG", "EKG", "QRS", "QTC" },
            new[] { "ELECTROCARDIOGRAM", "P-R INTERVAL", "Q-T INTERVAL", "PR INTERVAL", "QT INTERVAL" }),
        new Family(HealthChartGroup.HeartTests, "Implanted heart device", new[] { "ICD", "PPM", "CRT" },
            new[] { "CARDIAC DEVICE", "IMPLANTABLE", "PACEMAKER", "DEFIBRILLATOR", "INTERROGATION" }),
        new Family(HealthChartGroup.LabResults, "Heart markers", new[] { "BNP", "CK", "CKMB" },
            new[] { "PROBNP", "TROPONIN", "NATRIURETIC", "CARDIAC MARKER", "CARDIAC ENZYME" }),
        new Family(HealthChartGroup.HeartTests, "Other heart tests", Array.Empty<string>(),
            new[] { "CARDIOLOGY", "CARDIAC", "ELECTROPHYSIOLOGY", "HOLTER", "STRESS TEST", "CATHETERIZATION" }),
        new Family(HealthChartGroup.LabResults, "Urine", new[] { "UA" }, new[] { "URINALYSIS", "URINE", "MICROALBUMIN" }),
        new Family(HealthChartGroup.LabResults, "Diabetes", new[] { "A1C" }, new[] { "HEMOGLOBIN A1", "GLUCOSE TOLERANCE" }),
        new Family(HealthChartGroup.LabResults, "Tumor markers", new[] { "AFP", "PSA", "CEA" },
            new[] { "TUMOR MARKER", "FETOPROTEIN", "CA 125", "CA-125", "CA 19-9" }),
        new Family(HealthChartGroup.LabResults, "Blood count",
            new[] { "CBC", "WBC", "RBC", "MCV", "MCH", "MCHC", "RDW", "MPV", "HGB", "HCT", "HEMOGLOBIN", "HEMATOCRIT" },
            new[] { "BLOOD COUNT", "BLOOD CELL", "HEME PROFILE", "HEMOGRAM", "DIFFERENTIAL", "PLATELET", "NEUTROPHIL", "LYMPHOCYTE", "MONOCYTE", "EOSINOPHIL", "BASOPHIL", "RETICULOCYTE" }),
        new Family(HealthChartGroup.LabResults, "Cholesterol", new[] { "HDL", "LDL", "VLDL" },
            new[] { "LIPID", "CHOLESTEROL", "TRIGLYCERIDE" }),
        new Family(HealthChartGroup.LabResults, "Thyroid", new[] { "TSH", "T3", "T4", "FT3", "FT4", "TPO" },
            new[] { "THYROID", "THYROXINE", "TRIIODOTHYRONINE", "THYROGLOBULIN" }),
        new Family(HealthChartGroup.LabResults, "Hormones", new[] { "FSH", "LH", "DHEA", "SHBG", "HCG" },
            new[] { "PROLACTIN", "ESTRADIOL", "ESTROGEN", "TESTOSTERONE", "PROGESTERONE", "CORTISOL", "SEX HORMONE", "LUTEINIZING", "FOLLICLE" }),
        new Family(HealthChartGroup.LabResults, "Clotting", new[] { "PT", "INR", "PTT", "APTT" },
            new[] { "PROTHROMBIN", "THROMBOPLASTIN", "FIBRINOGEN", "D-DIMER", "COAGULATION" }),
        new Family(HealthChartGroup.LabResults, "Iron and vitamins", new[] { "TIBC", "B12", "B6" },
            new[] { "IRON", "FERRITIN", "TRANSFERRIN", "VITAMIN", "FOLATE", "FOLIC" }),
        new Family(HealthChartGroup.LabResults, "Inflammation", new[] { "CRP", "ESR" },
            new[] { "C-REACTIVE", "C REACTIVE", "SED RATE", "SEDIMENTATION" }),
        new Family(HealthChartGroup.LabResults, "Liver", new[] { "ALT", "AST", "GGT", "SGOT", "SGPT" },
            new[] { "LIVER", "HEPATIC", "FIBRO", "BILIRUBIN", "ALKALINE PHOSPHATASE", "GAMMA GLUTAMYL", "ANTITRYPSIN", "ALBUMIN", "GLOBULIN" }),
        new Family(HealthChartGroup.LabResults, "Metabolic panel", new[] { "BMP", "CMP", "BUN", "CO2", "GFR", "EGFR" },
            new[] { "METABOLIC", "METAB", "ELECTROLYTE", "RENAL", "KIDNEY", "SODIUM", "POTASSIUM", "CHLORIDE", "CARBON DIOXIDE", "BICARBONATE", "UREA", "CREATININE", "GLUCOSE", "CALCIUM", "MAGNESIUM", "PHOSPHORUS", "ANION GAP", "PROTEIN" }),
        new Family(HealthChartGroup.LabResults, "Infection and immunity",
            new[] { "AB", "IGG", "IGM", "HIV", "HCV", "HBV", "MMR", "EBV", "CMV" },
            new[] { "HEPATITIS", "ANTIBOD", "ANTIGEN", "VIRUS", "MEASLES", "MUMPS", "RUBELLA", "VARICELLA", "EPSTEIN", "IMMUNE STATUS", "QUANTIFERON", "TUBERCULOSIS" })
    };

    /// <summary>
    /// This is the display order, separate from the match order. Entries must equal the family
    /// names exactly, and the last entry must equal OtherTests, or RankOf sends them past the end.
    /// </summary>
    private static readonly string[] Shown =
    {
        "Echocardiogram", "ECG", "Implanted heart device", "Other heart tests", "Blood count", "Metabolic panel",
        "Liver", "Cholesterol", "Diabetes", "Thyroid", "Hormones", "Clotting", "Iron and vitamins", "Heart markers",
        "Inflammation", "Infection and immunity", "Tumor markers", "Urine", "Other tests"
    };

    /// <summary>The chart group and family name a test belongs to, with <c>Other tests</c> when nothing matches.</summary>
    /// <remarks>
    /// Each field is tried on its own, panel before name before department, so what the panel says decides before
    /// what the name or the department says.
    /// </remarks>
    public static (HealthChartGroup Group, string Name) Classify(string panel, string name, string department)
    {
        // The first field that matches any family returns. A later field is read only when every
        // family has failed on the earlier ones.
        foreach (var part in new[] { panel, name, department })
        {
            // A null or blank field is skipped. When all three are blank the result is Other
            // tests.
            if (string.IsNullOrWhiteSpace(part)) continue;
            // The lists are written in upper case, so upper-casing the input makes matching
            // case-insensitive without any culture rules.
            var upper = part.ToUpperInvariant();
            var words = Words(upper);
            foreach (var family in Tried)
            {
                // Abbreviations must equal a whole word, so CK does not match CHECK. Terms are
                // plain ordinal substrings, so ANTIBOD matches ANTIBODY and ANTIBODIES.
                var matched = family.Words.Any(words.Contains) || family.Parts.Any(p => upper.Contains(p, StringComparison.Ordinal));
                if (matched) return (family.Group, family.Name);
            }
        }
        // Unmatched tests are charted with the lab results.
        return (HealthChartGroup.LabResults, OtherTests);
    }

    /// <summary>The position a family holds in the chart's display order, with families the chart does not name last.</summary>
    public static int RankOf(string part)
    {
        // Null ranks -1, ahead of every family.
        if (part is null) return -1;
        var at = Array.IndexOf(Shown, part);
        // An unknown name ranks after every listed one. With 19 entries, Urine ranks 17, Other
        // tests 18, and any unlisted name 19.
        return at < 0 ? Shown.Length : at;
    }

    /// <summary>The letter-or-digit words of a name, in the case given.</summary>
    /// <remarks>
    /// Any character that is not a letter or digit ends a word, so <c>LIVER PANEL, CAST</c> holds the three words
    /// <c>LIVER</c>, <c>PANEL</c> and <c>CAST</c>.
    /// </remarks>
    private static HashSet<string> Words(string text)
    {
        // Ordinal comparison is enough because callers pass text already upper-cased.
        var words = new HashSet<string>(StringComparer.Ordinal);
        var at = -1;
        // The loop runs one step past the end, and that step counts as outside a word. This closes
        // a word that runs to the end of the text, so T4 in FREE T4 is kept.
        for (var i = 0; i <= text.Length; i++)
        {
            var inWord = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (inWord && at < 0) at = i;
            else if (!inWord && at >= 0)
            {
                // A repeated word is stored once. Only membership matters.
                _ = words.Add(text[at..i]);
                at = -1;
            }
        }
        return words;
    }

    /// <summary>
    /// Words are whole-word abbreviations. Parts are terms matched anywhere in the text.
    /// </summary>
    private sealed record Family(HealthChartGroup Group, string Name, string[] Words, string[] Parts);
}
