/*
 * Turns problem, result, medication and encounter lists into C-CDA body sections. Each public
 * method maps its items twice: once through CcdaXml.Row into narrative table rows, and once
 * through a private entry builder. It then hands both to Section, which wraps them in a
 * component/section with a template id, a LOINC section code and a title. Every entry id comes
 * from EntryId, seeded with a kind prefix, the item's code and its date or timestamp. The class
 * holds no state, so its methods can be called in any order.
 */
using System.Xml.Linq;

namespace Belrorex.Migrate.Ccda;

/// <summary>
/// Body sections of the C-CDA document. Each section style-checkable against the IG: required
/// section root/code, text, and at least one matching entry.
/// </summary>
internal static class CcdaBodySections
{
    private const string Loinc = "2.16.840.1.113883.6.1";
    private const string ActCode = "2.16.840.1.113883.5.6";
    private const string Snomed = "2.16.840.1.113883.6.96";
    private const string RxNorm = "2.16.840.1.113883.6.88";
    /// <summary>
    /// Root of every entry id built by EntryId; the seed-derived value goes in the extension.
    /// </summary>
    private const string EntryIdOid = "2.16.840.1.113883.19";

    public static XElement Problems(IReadOnlyList<CcdaProblem> problems)
    {
        // Rows are numbered from one by position, so the first problem is labelled "Problem 1".
        // The name column falls back to the raw code when DisplayName is null.
        var rows = problems.Select((p, i) => CcdaXml.Row($"Problem {i + 1}", p.Code.DisplayName ?? p.Code.Code, DateText(p.OnsetDate)));
        return Section(
            "2.16.840.1.113883.10.20.22.2.5.1", "11450-4", "PROBLEM LIST", "PROBLEMS",
            CcdaXml.Table(new[] { "Problem", "Name", "Onset" }, rows),
            problems.Select(ProblemEntry));
    }

    /// <summary>
    /// Builds the concern act that wraps a problem observation. The act's status follows Active,
    /// while the observation's status is always "completed".
    /// </summary>
    private static XElement ProblemEntry(CcdaProblem p)
    {
        var effective = new XElement(CcdaXml.V3 + "effectiveTime", CcdaXml.Low(p.OnsetDate));
        // A high bound is added only for resolved problems, so an unresolved problem's observation
        // carries only the onset as its low value.
        if (p.ResolvedDate is { } r)
        {
            effective.Add(CcdaXml.E("high", CcdaXml.A("value", CcdaXml.Date(r))));
        }

        // When OnsetDate is null, the id seed uses the date of default(DateTimeOffset). Two
        // undated problems with the same code therefore get the same seed.
        XElement obs = new(CcdaXml.V3 + "observation",
            CcdaXml.A("classCode", "OBS"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.4"), CcdaXml.A("extension", "2015-08-01")),
            EntryId("problem-obs-" + p.Code.Code + "-" + CcdaXml.Date(p.OnsetDate.GetValueOrDefault())),
            CcdaXml.Coded("code", "55607006", Snomed, "SNOMED CT", "Problem"),
            CcdaXml.E("statusCode", CcdaXml.A("code", "completed")),
            effective,
            CcdaXml.Cd("value", p.Code));

        // The act's effectiveTime takes only the onset low, even for a resolved problem; the
        // resolution date appears only on the nested observation.
        XElement act = new(CcdaXml.V3 + "act",
            CcdaXml.A("classCode", "ACT"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.3"), CcdaXml.A("extension", "2015-08-01")),
            EntryId("problem-act-" + p.Code.Code + "-" + CcdaXml.Date(p.OnsetDate.GetValueOrDefault())),
            CcdaXml.Coded("code", "CONC", ActCode, null, "Concern"),
            CcdaXml.E("statusCode", CcdaXml.A("code", p.Active ? "active" : "completed")),
            CcdaXml.E("effectiveTime", CcdaXml.Low(p.OnsetDate)),
            new XElement(CcdaXml.V3 + "entryRelationship", CcdaXml.A("typeCode", "SUBJ"), obs));

        return new XElement(CcdaXml.V3 + "entry", CcdaXml.A("typeCode", "DRIV"), act);
    }

    public static XElement Results(IReadOnlyList<CcdaResult> results)
    {
        var rows = results.Select(r => CcdaXml.Row(r.DisplayName, ValueText(r), DateText(r.EffectiveTime)));
        return Section(
            "2.16.840.1.113883.10.20.22.2.3.1", "30954-2", "RESULTS", "RESULTS",
            CcdaXml.Table(new[] { "Result", "Value", "Date" }, rows),
            results.Select(ResultEntry));
    }

    private static XElement ResultEntry(CcdaResult r)
    {
        // The unit attribute is written only when Unit has non-blank text. Otherwise the PQ value
        // carries just the number.
        XElement value = string.IsNullOrWhiteSpace(r.Unit)
            ? new XElement(CcdaXml.V3 + "value", CcdaXml.XsiType("PQ"), CcdaXml.A("value", CcdaXml.Num(r.Value)))
            : new XElement(CcdaXml.V3 + "value", CcdaXml.XsiType("PQ"), CcdaXml.A("value", CcdaXml.Num(r.Value)), CcdaXml.A("unit", r.Unit));

        // The observation and its organizer share the LOINC code and timestamp in their id seeds,
        // and only the "result-obs-" and "result-org-" prefixes keep the two seeds apart. Two
        // results with the same code and time yield the same pair of seeds.
        XElement obs = new(CcdaXml.V3 + "observation",
            CcdaXml.A("classCode", "OBS"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.2"), CcdaXml.A("extension", "2015-08-01")),
            EntryId("result-obs-" + r.LoincCode + "-" + CcdaXml.Ts(r.EffectiveTime)),
            CcdaXml.Coded("code", r.LoincCode, Loinc, "LOINC", r.DisplayName),
            CcdaXml.E("statusCode", CcdaXml.A("code", "completed")),
            CcdaXml.E("effectiveTime", CcdaXml.A("value", CcdaXml.Ts(r.EffectiveTime))),
            value);

        // Each result gets its own single-observation battery organizer. Its interval uses the
        // result's timestamp for both low and high.
        XElement organizer = new(CcdaXml.V3 + "organizer",
            CcdaXml.A("classCode", "BATTERY"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.1"), CcdaXml.A("extension", "2015-08-01")),
            EntryId("result-org-" + r.LoincCode + "-" + CcdaXml.Ts(r.EffectiveTime)),
            CcdaXml.Coded("code", r.LoincCode, Loinc, "LOINC", r.DisplayName),
            CcdaXml.E("statusCode", CcdaXml.A("code", "completed")),
            new XElement(CcdaXml.V3 + "effectiveTime",
                CcdaXml.E("low", CcdaXml.A("value", CcdaXml.Ts(r.EffectiveTime))),
                CcdaXml.E("high", CcdaXml.A("value", CcdaXml.Ts(r.EffectiveTime)))),
            new XElement(CcdaXml.V3 + "component", obs));

        return new XElement(CcdaXml.V3 + "entry", CcdaXml.A("typeCode", "DRIV"), organizer);
    }

    public static XElement Medications(IReadOnlyList<CcdaMedication> meds)
    {
        // The status column shows "Active" or "Completed" from the same flag that sets the entry's
        // statusCode.
        var rows = meds.Select(m => CcdaXml.Row(m.DisplayName, m.Active ? "Active" : "Completed", DateText(m.StartDate)));
        return Section(
            "2.16.840.1.113883.10.20.22.2.1.1", "10160-0", "HISTORY OF MEDICATION USE", "MEDICATIONS",
            CcdaXml.Table(new[] { "Medication", "Status", "Start Date" }, rows),
            meds.Select(MedicationEntry));
    }

    /// <summary>
    /// The medication and product templates use extension 2014-06-09, while Section stamps
    /// 2015-08-01 on the section itself.
    /// </summary>
    private static XElement MedicationEntry(CcdaMedication m)
    {
        // As with problems, a missing StartDate seeds the id with the date of
        // default(DateTimeOffset). The doseQuantity carries only the number, with no unit.
        XElement sba = new(CcdaXml.V3 + "substanceAdministration",
            CcdaXml.A("classCode", "SBADM"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.16"), CcdaXml.A("extension", "2014-06-09")),
            EntryId("med-" + m.RxNormCode + "-" + CcdaXml.Date(m.StartDate.GetValueOrDefault())),
            CcdaXml.E("statusCode", CcdaXml.A("code", m.Active ? "active" : "completed")),
            new XElement(CcdaXml.V3 + "effectiveTime", CcdaXml.XsiType("IVL_TS"), CcdaXml.Low(m.StartDate)),
            CcdaXml.E("doseQuantity", CcdaXml.A("value", CcdaXml.Num(m.Dose))),
            new XElement(CcdaXml.V3 + "consumable",
                new XElement(CcdaXml.V3 + "manufacturedProduct",
                    CcdaXml.A("classCode", "MANU"),
                    CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.23"), CcdaXml.A("extension", "2014-06-09")),
                    EntryId("medprod-" + m.RxNormCode),
                    new XElement(CcdaXml.V3 + "manufacturedMaterial",
                        CcdaXml.Coded("code", m.RxNormCode, RxNorm, "RxNorm", m.DisplayName)))));

        return new XElement(CcdaXml.V3 + "entry", CcdaXml.A("typeCode", "DRIV"), sba);
    }

    public static XElement Encounters(IReadOnlyList<CcdaEncounter> encounters)
    {
        // Encounters have no value column, so an empty string fills the middle cell to keep three
        // columns, matching the blank middle header.
        var rows = encounters.Select(e => CcdaXml.Row(e.Code.DisplayName ?? e.Code.Code, "", DateText(e.EffectiveTime)));
        return Section(
            "2.16.840.1.113883.10.20.22.2.22.1", "46240-8", "History of encounters", "ENCOUNTERS",
            CcdaXml.Table(new[] { "Encounter", "", "Date" }, rows),
            encounters.Select(EncounterEntry));
    }

    private static XElement EncounterEntry(CcdaEncounter e)
    {
        XElement encounter = new(CcdaXml.V3 + "encounter",
            CcdaXml.A("classCode", "ENC"),
            CcdaXml.A("moodCode", "EVN"),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.4.49"), CcdaXml.A("extension", "2015-08-01")),
            EntryId("enc-" + e.Code.Code + "-" + CcdaXml.Ts(e.EffectiveTime)),
            CcdaXml.Cd("code", e.Code),
            CcdaXml.E("effectiveTime", CcdaXml.A("value", CcdaXml.Ts(e.EffectiveTime))));

        return new XElement(CcdaXml.V3 + "entry", CcdaXml.A("typeCode", "DRIV"), encounter);
    }

    /// <summary>Wraps a section in a component/section with its IG template id, code, title, text, and entries.</summary>
    private static XElement Section(string templateOid, string sectionCode, string sectionDisplay, string title, XElement text, IEnumerable<XElement> entries)
    {
        // The template extension is always 2015-08-01 here, whatever entries are passed in.
        XElement section = new(CcdaXml.V3 + "section",
            CcdaXml.E("templateId", CcdaXml.A("root", templateOid), CcdaXml.A("extension", "2015-08-01")),
            CcdaXml.Coded("code", sectionCode, Loinc, "LOINC", sectionDisplay),
            CcdaXml.E("title", title),
            text,
            entries.Cast<object>().ToArray());

        return CcdaXml.E("component", section);
    }

    private static XElement EntryId(string seed) =>
        CcdaXml.E("id", CcdaXml.A("root", EntryIdOid), CcdaXml.A("extension", CcdaXml.StableGuid(seed)));

    /// <summary>
    /// A null date gives an empty cell. Invariant culture keeps the yyyy-MM-dd digits and
    /// separators independent of the thread's culture.
    /// </summary>
    private static string DateText(DateTimeOffset? d) =>
        d?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// With a unit the text is the number, a space, then the unit; without one it is only the
    /// number. Both paths format through CcdaXml.Num, matching the PQ value attribute.
    /// </summary>
    private static string ValueText(CcdaResult r) =>
        string.IsNullOrWhiteSpace(r.Unit) ? CcdaXml.Num(r.Value) : CcdaXml.Num(r.Value) + " " + r.Unit;
}
