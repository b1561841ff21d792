/*
 * Turns one patient-view row into a FHIR Patient, or into a validation failure when the MRN column
 * is blank. Transform reads each column through ResourceRow.Get and builds identifiers, name,
 * birth date, gender, telecom, a home address, race and ethnicity extensions and a preferred
 * language, leaving out any element whose source columns are blank. Only after the resource is
 * complete does the injected sensitive-chart policy see it with the row. The policy can drop the
 * row, which is reported as a success carrying null, or attach a security label to meta.
 */
using Hl7.Fhir.Model;
using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Migrate.Bulk.Sources;

namespace Belrorex.Migrate.Mapping.Centricity;

/// <summary>
/// Maps a Centricity <c>FHIR_PATIENTVIEW</c> row to a FHIR R4 <see cref="Patient"/>.
///
/// The PID column is used as the Patient resource id; MEDRECNO (the MRN) is
/// required and carried as the usual identifier.
///
/// Sensitive charts: the injected <see cref="ISensitiveChartPolicy"/> decides
/// whether the row is included and may supply a meta.security Coding.
///
/// Field map (source view FHIR_PATIENTVIEW):
/// <list type="table">
///   <item><term>PID</term><description>Patient.id</description></item>
///   <item><term>MEDRECNO</term><description>identifier (http://zenbetor.com/mrn, usual)</description></item>
///   <item><term>PATIENTID</term><description>identifier (http://zenbetor.com/internal-id, secondary)</description></item>
///   <item><term>LASTNAME/FIRSTNAME/MIDDLENAME/SUFFIX</term><description>Patient.name (Official)</description></item>
///   <item><term>BIRTHDATE</term><description>Patient.birthDate</description></item>
///   <item><term>SEX</term><description>Patient.gender</description></item>
///   <item><term>HOMEPHONE / WORKPHONE / CELLPHONE</term><description>Patient.telecom</description></item>
///   <item><term>FAXPHONE / PAGERPHONE / ALTPHONE</term><description>Patient.telecom</description></item>
///   <item><term>EMAIL</term><description>Patient.telecom (email, Home)</description></item>
///   <item><term>ADDRESS1/2, CITY, STATE, ZIP, COUNTRY</term><description>Patient.address (Home)</description></item>
///   <item><term>RACE / ETHNICITY</term><description>Patient.extension (us-core race/ethnicity, OMB category)</description></item>
///   <item><term>LANGCODE</term><description>Patient.communication.language</description></item>
/// </list>
/// </summary>
public sealed class CentricityPatientTransformer : IResourceTransformer<Patient>
{
    public const string SourceViewName = "FHIR_PATIENTVIEW";

    private const string MrnSystem = "http://zenbetor.com/mrn";
    private const string InternalIdSystem = "http://zenbetor.com/internal-id";

    private const string UsCoreRace = "http://hl7.org/fhir/us/core/StructureDefinition/us-core-race";
    private const string UsCoreEthnicity = "http://hl7.org/fhir/us/core/StructureDefinition/us-core-ethnicity";
    private const string OmbRaceSystem = "urn:oid:2.16.840.1.113883.6.238";
    private const string OmbEthnicitySystem = "urn:oid:2.16.840.1.113883.6.238";

    private readonly ISensitiveChartPolicy _sensitiveChartPolicy;

    /// <summary>
    /// The policy is required. Only the registry's None watermark is kept, taken from a fresh
    /// registry when none is injected; CentricityWatermarks defines it as unsupported.
    /// </summary>
    public CentricityPatientTransformer(
        ISensitiveChartPolicy sensitiveChartPolicy,
        CentricityWatermarks? watermarks = null)
    {
        ArgumentNullException.ThrowIfNull(sensitiveChartPolicy);
        _sensitiveChartPolicy = sensitiveChartPolicy;
        Watermark = (watermarks ?? new CentricityWatermarks()).None;
    }

    public string SourceView => SourceViewName;

    public SourceWatermark Watermark { get; }

    /// <summary>
    /// Returns a failure only for a blank MEDRECNO; any other missing column just leaves its
    /// element out. A row the policy excludes comes back as Success with a null value, so callers
    /// must check the value as well as the success flag.
    /// </summary>
    public Result<Patient> Transform(ResourceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // PID is read before validation so that a failure can name the row; when PID is null the
        // error carries the placeholder text instead.
        var pid = row.Get<string>("PID");

        // MEDRECNO (the MRN) is required.
        var mrn = row.Get<string>("MEDRECNO");
        // Whitespace-only text counts as missing, so a MEDRECNO of "  " fails the same way as
        // null.
        if (string.IsNullOrWhiteSpace(mrn))
        {
            return Result<Patient>.Failure(Error.Validation(
                $"{SourceViewName} row is missing required column MEDRECNO.",
                recordIdentifier: pid ?? "<unknown PID>"));
        }

        var patient = new Patient
        {
            Id = pid,
            Active = true,
        };

        // Identifiers
        patient.Identifier.Add(new Identifier(MrnSystem, mrn)
        {
            Use = Identifier.IdentifierUse.Usual,
        });

        // PATIENTID is optional and added after the MRN, so when present the identifier list is
        // MRN first, internal id second.
        var patientId = row.Get<string>("PATIENTID");
        if (!string.IsNullOrWhiteSpace(patientId))
        {
            patient.Identifier.Add(new Identifier(InternalIdSystem, patientId)
            {
                Use = Identifier.IdentifierUse.Secondary,
            });
        }

        // Name — MIDDLENAME and SUFFIX are optional.
        var lastName = row.Get<string>("LASTNAME");
        var firstName = row.Get<string>("FIRSTNAME");
        var middleName = row.Get<string>("MIDDLENAME");
        var suffix = row.Get<string>("SUFFIX");

        // A name is built only when LASTNAME or FIRSTNAME has text; a row with only MIDDLENAME or
        // SUFFIX gets no name at all.
        if (!string.IsNullOrWhiteSpace(lastName) || !string.IsNullOrWhiteSpace(firstName))
        {
            var name = new HumanName { Use = HumanName.NameUse.Official };
            if (!string.IsNullOrWhiteSpace(lastName)) name.Family = lastName;
            // Order matters: the first name becomes the first given element and the middle name
            // follows, so FIRSTNAME Ann with MIDDLENAME Lee gives Given [Ann, Lee].
            if (!string.IsNullOrWhiteSpace(firstName)) name.GivenElement.Add(new FhirString(firstName));
            if (!string.IsNullOrWhiteSpace(middleName)) name.GivenElement.Add(new FhirString(middleName));
            if (!string.IsNullOrWhiteSpace(suffix)) name.SuffixElement.Add(new FhirString(suffix));
            patient.Name.Add(name);
        }

        // BirthDate — nullable DateTime
        var birthDate = row.Get<DateTime?>("BIRTHDATE");
        // Only the calendar date is kept: year, month and day go into a FHIR Date, so a value of
        // 1980-03-07 14:30 yields birthDate 1980-03-07 and the time is discarded.
        if (birthDate.HasValue)
        {
            patient.BirthDateElement = new Date(birthDate.Value.Year, birthDate.Value.Month, birthDate.Value.Day);
        }

        patient.Gender = MapGender(row.Get<string>("SEX"));

        // Telecom
        AddPhoneIfPresent(patient, row, "HOMEPHONE", ContactPoint.ContactPointUse.Home);
        AddPhoneIfPresent(patient, row, "WORKPHONE", ContactPoint.ContactPointUse.Work);
        AddPhoneIfPresent(patient, row, "CELLPHONE", ContactPoint.ContactPointUse.Mobile);
        AddPhoneIfPresent(patient, row, "FAXPHONE", ContactPoint.ContactPointUse.Work, ContactPoint.ContactPointSystem.Fax);
        AddPhoneIfPresent(patient, row, "PAGERPHONE", ContactPoint.ContactPointUse.Mobile, ContactPoint.ContactPointSystem.Pager);
        AddPhoneIfPresent(patient, row, "ALTPHONE", ContactPoint.ContactPointUse.Old);

        // EMAIL is added after all six phone columns, so when present it is always the last
        // telecom entry.
        var email = row.Get<string>("EMAIL");
        if (!string.IsNullOrWhiteSpace(email))
        {
            patient.Telecom.Add(new ContactPoint(
                ContactPoint.ContactPointSystem.Email,
                ContactPoint.ContactPointUse.Home,
                email));
        }

        // Address — single Home address assembled from up to two street lines.
        var address1 = row.Get<string>("ADDRESS1");
        var address2 = row.Get<string>("ADDRESS2");
        var city = row.Get<string>("CITY");
        var state = row.Get<string>("STATE");
        var zip = row.Get<string>("ZIP");
        var country = row.Get<string>("COUNTRY");

        // An address is emitted only when ADDRESS1, CITY or ZIP has text; ADDRESS2, STATE or
        // COUNTRY alone do not trigger one, but they are copied once an address is built.
        if (!string.IsNullOrWhiteSpace(address1) || !string.IsNullOrWhiteSpace(city) || !string.IsNullOrWhiteSpace(zip))
        {
            var address = new Address { Use = Address.AddressUse.Home };
            if (!string.IsNullOrWhiteSpace(address1)) address.LineElement.Add(new FhirString(address1));
            if (!string.IsNullOrWhiteSpace(address2)) address.LineElement.Add(new FhirString(address2));
            if (!string.IsNullOrWhiteSpace(city)) address.City = city;
            if (!string.IsNullOrWhiteSpace(state)) address.State = state;
            if (!string.IsNullOrWhiteSpace(zip)) address.PostalCode = zip;
            if (!string.IsNullOrWhiteSpace(country)) address.Country = country;
            patient.Address.Add(address);
        }

        // Race / Ethnicity — pipe-delimited OMB category codes (may be multiple
        // per row), represented as one us-core extension with an ombCategory
        // sub-extension per code.
        AddPipeDelimitedExtension(patient, row.Get<string>("RACE"), UsCoreRace, OmbRaceSystem);
        AddPipeDelimitedExtension(patient, row.Get<string>("ETHNICITY"), UsCoreEthnicity, OmbEthnicitySystem);

        // Language — mapped to a preferred Patient.communication entry.
        var langCode = row.Get<string>("LANGCODE");
        if (!string.IsNullOrWhiteSpace(langCode))
        {
            patient.Communication.Add(new Patient.CommunicationComponent
            {
                Language = new CodeableConcept("urn:ietf:bcp:47", langCode),
                Preferred = true,
            });
        }

        // Sensitive chart policy — evaluated last so the resource is complete
        // before the policy sees it.
        var decision = _sensitiveChartPolicy.Apply(row, patient);
        // Exclusion is not a failure: the null! only silences the nullable warning, and the caller
        // receives a successful result whose value is null.
        if (!decision.Include)
        {
            // Excluded by the policy: skip this row.
            return Result<Patient>.Success(null!);
        }

        if (decision.MetaSecurity is not null)
        {
            // Meta is created only when absent, so existing labels are kept and the policy's
            // coding is appended after them.
            patient.Meta ??= new Meta();
            patient.Meta.Security.Add(decision.MetaSecurity);
        }

        return Result<Patient>.Success(patient);
    }

    /// <summary>
    /// Trims and upper-cases before matching, so " f " maps to Female. Null, empty or
    /// whitespace-only input returns null and leaves gender unset; any other unrecognized text,
    /// such as "X", maps to Unknown rather than failing.
    /// </summary>
    private static AdministrativeGender? MapGender(string? sex) => sex?.Trim().ToUpperInvariant() switch
    {
        "M" => AdministrativeGender.Male,
        "F" => AdministrativeGender.Female,
        "O" => AdministrativeGender.Other,
        "U" => AdministrativeGender.Unknown,
        null or "" => null,
        _ => AdministrativeGender.Unknown,
    };

    private static void AddPhoneIfPresent(
        Patient patient,
        ResourceRow row,
        string column,
        ContactPoint.ContactPointUse use,
        ContactPoint.ContactPointSystem system = ContactPoint.ContactPointSystem.Phone)
    {
        var value = row.Get<string>(column);
        if (string.IsNullOrWhiteSpace(value))
            return;

        patient.Telecom.Add(new ContactPoint(system, use, value));
    }

    /// <summary>
    /// Splits on the pipe, trimming entries and dropping empty ones, then puts one ombCategory
    /// Coding per remaining code into a single extension. For example "A| |B" yields one extension
    /// with sub-extensions A then B, while "| |" splits to zero codes and adds nothing. Duplicate
    /// codes are kept.
    /// </summary>
    private static void AddPipeDelimitedExtension(
        Patient patient,
        string? raw,
        string extensionUrl,
        string codingSystem)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return;

        var codes = raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (codes.Length == 0)
            return;

        // One ombCategory Coding sub-extension per code.
        var extension = new Extension { Url = extensionUrl };
        foreach (var code in codes)
        {
            extension.Extension.Add(new Extension("ombCategory", new Coding(codingSystem, code)));
        }

        patient.Extension.Add(extension);
    }
}
