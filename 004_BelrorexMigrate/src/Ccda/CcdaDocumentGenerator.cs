/*
 * Assembles a complete Progress Note ClinicalDocument as an XML string from a CcdaPatientData.
 * Generate builds body sections from CcdaBodySections for each non-empty list and always appends a
 * fixed Assessment and Plan section. It then adds the header parts built by the private helpers:
 * patient, author, custodian and encompassing encounter. The document id, the encounter id and the
 * author time all come from the same DocumentId and EffectiveTime. The output is the XML
 * declaration text followed by the indented element tree.
 */
using System.Xml.Linq;

namespace Belrorex.Migrate.Ccda;

/// <summary>
/// Builds a C-CDA 2.1 Consolidated CDA ClinicalDocument with the Clinical Notes section templates
/// of HL7 CDA R2 Clinical Notes.
/// </summary>
public sealed class CcdaDocumentGenerator : IClinicalDocumentGenerator
{
    private const string Loinc = "2.16.840.1.113883.6.1";
    private const string Npi = "2.16.840.1.113883.4.6";

    public string Generate(CcdaPatientData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        var sections = new List<XElement>();
        // Empty lists add no section. Sections that are added keep the fixed order problems,
        // results, medications, encounters.
        if (data.Problems.Count > 0) sections.Add(CcdaBodySections.Problems(data.Problems));
        if (data.Results.Count > 0) sections.Add(CcdaBodySections.Results(data.Results));
        if (data.Medications.Count > 0) sections.Add(CcdaBodySections.Medications(data.Medications));
        if (data.Encounters.Count > 0) sections.Add(CcdaBodySections.Encounters(data.Encounters));
        // Assessment and Plan is added unconditionally, so structuredBody always holds at least
        // one section even when every list is empty.
        sections.Add(AssessmentAndPlan());

        // The CDA schema fixes the order of these header children, so new header elements must be
        // inserted in their schema position, not appended.
        XElement document = new XElement(CcdaXml.V3 + "ClinicalDocument",
            new XAttribute(XNamespace.Xmlns + "xsi", CcdaXml.Xsi.NamespaceName),
            CcdaXml.E("realmCode", CcdaXml.A("code", "US")),
            CcdaXml.E("typeId", CcdaXml.A("root", "2.16.840.1.113883.1.3"), CcdaXml.A("extension", "POCD_HD000040")),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.1.1"), CcdaXml.A("extension", "2015-08-01")),
            CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.1.9"), CcdaXml.A("extension", "2015-08-01")),
            CcdaXml.E("id", CcdaXml.A("root", data.Patient.AssigningAuthorityOid), CcdaXml.A("extension", data.DocumentId)),
            CcdaXml.Coded("code", "11506-3", Loinc, "LOINC", "Progress note"),
            CcdaXml.E("title", "Progress Note"),
            CcdaXml.E("effectiveTime", CcdaXml.A("value", CcdaXml.Ts(data.EffectiveTime))),
            CcdaXml.Coded("confidentialityCode", "N", "2.16.840.1.113883.5.25", null, "Normal"),
            CcdaXml.E("languageCode", CcdaXml.A("code", "en-US")),
            RecordTarget(data.Patient),
            Author(data),
            Custodian(data.Custodian),
            ComponentOf(data),
            CcdaXml.E("component",
                new XElement(CcdaXml.V3 + "structuredBody", sections.Cast<object>().ToArray())));

        // The XDocument is built only to render the declaration line, and the element tree is
        // serialized separately with indentation.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), document).Declaration?.ToString() + Environment.NewLine
            + document.ToString(SaveOptions.None);
    }

    private static XElement RecordTarget(CcdaPatient p)
    {
        XElement name = new(CcdaXml.V3 + "name", CcdaXml.A("use", "L"));
        // Given names are written in list order before the family name. An empty list yields a
        // name with only a family part.
        foreach (var given in p.GivenNames)
        {
            name.Add(CcdaXml.E("given", given));
        }

        name.Add(CcdaXml.E("family", p.FamilyName));

        XElement patient = new(CcdaXml.V3 + "patient",
            name,
            CcdaXml.Coded("administrativeGenderCode", p.GenderCode, "2.16.840.1.113883.5.1", null, GenderDisplay(p.GenderCode)));

        // birthTime is emitted only when a birth date exists, as yyyyMMdd in invariant culture. It
        // is added before race and ethnicity to keep the child order.
        if (p.BirthDate is { } birthDate)
        {
            patient.Add(CcdaXml.E("birthTime", CcdaXml.A("value", birthDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture))));
        }

        patient.Add(Cdc("raceCode", p.RaceCode, p.RaceDisplay));
        patient.Add(Cdc("ethnicGroupCode", p.EthnicityCode, p.EthnicityDisplay));

        return CcdaXml.E("recordTarget",
            CcdaXml.E("patientRole",
                CcdaXml.E("id", CcdaXml.A("root", p.AssigningAuthorityOid), CcdaXml.A("extension", p.Mrn)),
                CcdaXml.E("addr", CcdaXml.A("nullFlavor", "UNK")),
                CcdaXml.E("telecom", CcdaXml.A("nullFlavor", "UNK")),
                patient));
    }

    /// <summary>CDC Race &amp; Ethnicity is a CDA-code-system code; unknown values are nullFlavored.</summary>
    private static XElement Cdc(string name, string? code, string? display) =>
        code is null
            ? CcdaXml.E(name, CcdaXml.A("nullFlavor", "UNK"))
            : CcdaXml.Coded(name, code, "2.16.840.1.113883.6.238", "Race & Ethnicity - CDC", display);

    private static XElement ComponentOf(CcdaPatientData data) =>
        CcdaXml.E("componentOf",
            CcdaXml.E("encompassingEncounter",
                CcdaXml.E("id", CcdaXml.A("root", data.Patient.AssigningAuthorityOid), CcdaXml.A("extension", "ENC-" + data.DocumentId)),
                CcdaXml.E("effectiveTime",
                    CcdaXml.E("low", CcdaXml.A("value", CcdaXml.Ts(data.EffectiveTime)))),
                CcdaXml.E("location",
                    CcdaXml.E("healthCareFacility",
                        CcdaXml.E("id", CcdaXml.A("root", data.Custodian.OrganizationOid))))));

    private static XElement Author(CcdaPatientData data)
    {
        CcdaAuthor a = data.Author;
        // A blank suffix yields null, which XElement ignores as content, so no empty suffix
        // element is written.
        XElement assignedPerson = CcdaXml.E("assignedPerson",
            CcdaXml.E("name",
                CcdaXml.E("given", a.GivenName),
                CcdaXml.E("family", a.FamilyName),
                string.IsNullOrWhiteSpace(a.Suffix) ? null : CcdaXml.E("suffix", a.Suffix)));

        return CcdaXml.E("author",
            CcdaXml.E("time", CcdaXml.A("value", CcdaXml.Ts(data.EffectiveTime))),
            CcdaXml.E("assignedAuthor",
                CcdaXml.E("id", CcdaXml.A("root", Npi), CcdaXml.A("extension", a.Npi)),
                CcdaXml.E("addr", CcdaXml.A("nullFlavor", "UNK")),
                CcdaXml.E("telecom", CcdaXml.A("nullFlavor", "UNK")),
                assignedPerson));
    }

    private static XElement Custodian(CcdaCustodian c) =>
        CcdaXml.E("custodian",
            CcdaXml.E("assignedCustodian",
                CcdaXml.E("representedCustodianOrganization",
                    CcdaXml.E("id", CcdaXml.A("root", c.OrganizationOid)),
                    CcdaXml.E("name", c.OrganizationName),
                    CcdaXml.E("telecom", CcdaXml.A("nullFlavor", "UNK")),
                    CcdaXml.E("addr", CcdaXml.A("nullFlavor", "UNK")))));

    /// <summary>
    /// Carries fixed narrative text and no entries. Its template extension is 2014-06-09, unlike
    /// the 2015-08-01 used by CcdaBodySections.
    /// </summary>
    private static XElement AssessmentAndPlan() =>
        CcdaXml.E("component",
            new XElement(CcdaXml.V3 + "section",
                CcdaXml.E("templateId", CcdaXml.A("root", "2.16.840.1.113883.10.20.22.2.9"), CcdaXml.A("extension", "2014-06-09")),
                CcdaXml.Coded("code", "51847-2", Loinc, "LOINC", "Assessment and plan"),
                CcdaXml.E("title", "ASSESSMENT AND PLAN"),
                new XElement(CcdaXml.V3 + "text", new XElement(CcdaXml.V3 + "paragraph", "Assessment and plan documented in the source encounter."))));

    /// <summary>
    /// Only the exact strings "M" and "F" map to Male and Female. Any other value, including
    /// lowercase "m", gets "Undifferentiated", while the original code is still written unchanged.
    /// </summary>
    private static string GenderDisplay(string code) => code switch
    {
        "M" => "Male",
        "F" => "Female",
        _ => "Undifferentiated",
    };
}
