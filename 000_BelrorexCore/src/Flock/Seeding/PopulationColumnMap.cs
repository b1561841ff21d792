using Belrorex.Flock.Core;
using Belrorex.Flock.Generation;

namespace Belrorex.Flock.Seeding;

/// <summary>
/// Which field of the population a column takes, by the table's class and the column's name
/// (compared in lower case without underscores, e.g. <c>first_name</c> → <c>firstname</c>).
/// </summary>
public static class PopulationColumnMap
{
    private static readonly Dictionary<string, Dictionary<string, Func<RowSource, object?>>> Maps = new()
    {
        [TableClassifier.Person] = Build(
            (["firstname", "givenname", "fname", "first"], s => s.Patient!.FirstName),
            (["lastname", "familyname", "surname", "lname", "last"], s => s.Patient!.LastName),
            (["name", "fullname", "patientname", "displayname"], s => $"{s.Patient!.FirstName} {s.Patient.LastName}"),
            (["birthdate", "dob", "dateofbirth", "birthday"], s => s.Patient!.BirthDate),
            (["sex", "gender", "administrativesex"], s => s.Patient!.Sex),
            (["race"], s => s.Patient!.Race),
            (["ethnicity"], s => s.Patient!.Ethnicity),
            (["mrn", "medicalrecordnumber", "patientnumber", "membernumber", "memberid", "patientid", "externalid"], s => s.Patient!.Mrn),
            (["phone", "phonenumber", "telephone", "homephone", "mobile"], s => s.Patient!.Contact.Phone),
            (["email", "emailaddress"], s => s.Patient!.Contact.Email),
            (["address", "street", "address1", "addressline1", "streetaddress"], s => s.Patient!.Contact.Street),
            (["city"], s => s.Patient!.Contact.City),
            (["state", "statecode"], s => s.Patient!.Contact.State),
            (["zip", "zipcode", "postalcode", "postcode"], s => s.Patient!.Contact.Zip)),
        [TableClassifier.Encounter] = Build(
            (["type", "encountertype", "class", "encounterclass", "visittype"], s => s.Encounter!.Type),
            (["start", "startdate", "starttime", "startedat", "admitdate", "admittime", "admissiondate", "encounterdate", "visitdate", "date", "periodstart"], s => s.Encounter!.Start),
            (["end", "enddate", "endtime", "endedat", "dischargedate", "dischargetime", "periodend"], s => s.Encounter!.End),
            (["status"], _ => "finished")),
        [TableClassifier.Diagnosis] = Build(
            (["code", "icd10", "icd10code", "icdcode", "diagnosiscode", "conditioncode"], s => s.Diagnosis!.Code),
            (["description", "display", "name", "diagnosis", "diagnosisname", "text"], s => s.Diagnosis!.Description),
            (["date", "diagnosedon", "diagnosisdate", "recordedon", "recordeddate", "recordedat", "onset", "onsetdate"], s => s.Diagnosis!.RecordedOn),
            (["codesystem", "system"], _ => "ICD-10-CM")),
        [TableClassifier.Lab] = Build(
            (["code", "loinc", "loinccode", "testcode"], s => s.Lab!.LoincCode),
            (["name", "testname", "description", "display", "test"], s => s.Lab!.Name),
            (["value", "result", "resultvalue", "numericvalue", "valuenumeric"], s => s.Lab!.Value),
            (["unit", "units"], s => s.Lab!.Unit),
            (["flag", "abnormalflag", "interpretation"], s => s.Lab!.Flag),
            (["referencelow", "reflow", "low", "rangelow"], s => s.Lab!.ReferenceLow),
            (["referencehigh", "refhigh", "high", "rangehigh"], s => s.Lab!.ReferenceHigh),
            (["date", "collectedat", "collectiondate", "collectedon", "observedat", "effectivedate", "resultdate", "resultedat"], s => s.Lab!.CollectedAt)),
    };

    /// <summary>Whether a column of a table of class <paramref name="classification"/> takes a population field.</summary>
    public static bool Knows(string? classification, string column) =>
        classification is not null && Maps.TryGetValue(classification, out var map) && map.ContainsKey(Normalize(column));

    /// <summary>The population field the column takes for the row made from <paramref name="source"/>, or null.</summary>
    public static object? Value(string? classification, string column, RowSource source) =>
        classification is not null && Maps.TryGetValue(classification, out var map) && map.TryGetValue(Normalize(column), out var field)
            ? field(source)
            : null;

    private static string Normalize(string column) => column.Replace("_", string.Empty).ToLowerInvariant();

    private static Dictionary<string, Func<RowSource, object?>> Build(params (string[] Names, Func<RowSource, object?> Field)[] fields)
    {
        var map = new Dictionary<string, Func<RowSource, object?>>(StringComparer.Ordinal);
        foreach (var (names, field) in fields)
        {
            foreach (var name in names)
                map[name] = field;
        }

        return map;
    }
}
