using Belrorex.Core.Generation.Types;

namespace Belrorex.Core.Services.MessageGeneration;

/// <summary>A made-up patient and visit, drawn from a seeded random source.</summary>
internal sealed record SyntheticPatient(
    string Mrn,
    string Family,
    string Given,
    string Middle,
    DateTime BirthDate,
    string Sex,
    string Street,
    string City,
    string State,
    string Zip,
    string Phone,
    string Account,
    string VisitNumber,
    DateTime AdmitTime,
    string Ward,
    string Room,
    string Bed,
    string AttendingId,
    string AttendingFamily,
    string AttendingGiven)
{
    private static readonly string[] FemaleNames = ["MARY", "LINDA", "SARAH", "EMMA", "OLIVIA", "GRACE", "NORA", "ALICE"];
    private static readonly string[] MaleNames = ["JAMES", "JOHN", "ROBERT", "DAVID", "LIAM", "NOAH", "OWEN", "PETER"];
    private static readonly string[] FamilyNames = ["SMITH", "JOHNSON", "BROWN", "GARCIA", "MILLER", "DAVIS", "WILSON", "TAYLOR", "CLARK", "LEWIS"];
    private static readonly string[] Streets = ["MAIN ST", "OAK AVE", "PINE RD", "MAPLE DR", "CEDAR LN", "ELM ST"];
    private static readonly (string City, string State, string Zip)[] Places =
        [("SPRINGFIELD", "IL", "62701"), ("MADISON", "WI", "53703"), ("SALEM", "OR", "97301"), ("DOVER", "DE", "19901"), ("AUSTIN", "TX", "78701")];

    /// <summary>Draws a patient of the given age band whose visit began shortly before <paramref name="asOf"/>.</summary>
    public static SyntheticPatient Create(Random random, PatientType type, DateTime asOf)
    {
        var sex = random.Next(2) == 0 ? "F" : "M";
        var given = sex == "F" ? Pick(random, FemaleNames) : Pick(random, MaleNames);
        var middle = sex == "F" ? Pick(random, FemaleNames) : Pick(random, MaleNames);
        var ageDays = type switch
        {
            PatientType.Neonatal => random.Next(0, 28),
            PatientType.Pediatric => random.Next(366, 17 * 365),
            PatientType.Geriatric => random.Next(66 * 366, 95 * 365),
            _ => random.Next(19 * 366, 64 * 365),
        };
        var place = Places[random.Next(Places.Length)];
        return new SyntheticPatient(
            Mrn: random.Next(100000, 999999).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Family: Pick(random, FamilyNames),
            Given: given,
            Middle: middle[..1],
            BirthDate: asOf.Date.AddDays(-ageDays),
            Sex: sex,
            Street: $"{random.Next(1, 9999)} {Pick(random, Streets)}",
            City: place.City,
            State: place.State,
            Zip: place.Zip,
            Phone: $"555-{random.Next(100, 999)}-{random.Next(1000, 9999)}",
            Account: "ACC" + random.Next(1000000, 9999999).ToString(System.Globalization.CultureInfo.InvariantCulture),
            VisitNumber: random.Next(10000000, 99999999).ToString(System.Globalization.CultureInfo.InvariantCulture),
            AdmitTime: asOf.AddMinutes(-random.Next(30, 3 * 24 * 60)),
            Ward: $"WARD{random.Next(1, 6)}",
            Room: random.Next(100, 499).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Bed: ((char)('A' + random.Next(2))).ToString(),
            AttendingId: random.Next(1000, 9999).ToString(System.Globalization.CultureInfo.InvariantCulture),
            AttendingFamily: Pick(random, FamilyNames),
            AttendingGiven: random.Next(2) == 0 ? Pick(random, FemaleNames) : Pick(random, MaleNames));
    }

    /// <summary>The patient's age in whole years at <paramref name="at"/>.</summary>
    public int AgeAt(DateTime at)
    {
        var age = at.Year - BirthDate.Year;
        return at < BirthDate.AddYears(age) ? age - 1 : age;
    }

    private static string Pick(Random random, string[] values) => values[random.Next(values.Length)];
}
