using System.Globalization;
using System.Text;

namespace Belrorex.Flock.Modules.Comms;

/// <summary>
/// Makes contact details that can reach no one: phone numbers in the 555-0100…555-0199 block
/// kept for fiction, e-mail addresses at the reserved <c>example.com</c> domain, and street
/// addresses drawn from common street names.
/// </summary>
public static class ContactGenerator
{
    /// <summary>The domain every synthetic e-mail address uses.</summary>
    public const string EmailDomain = "example.com";

    /// <summary>Draws contact details for a person living in <paramref name="city"/>.</summary>
    public static ContactDetails Create(Random random, string firstName, string lastName, string city, string state, string zipPrefix, IReadOnlyList<string> streets)
    {
        var street = $"{random.Next(1, 9999).ToString(CultureInfo.InvariantCulture)} {streets[random.Next(streets.Count)]}";
        var zip = zipPrefix + random.Next(0, 100).ToString("D2", CultureInfo.InvariantCulture);
        var areaCode = random.Next(201, 990).ToString(CultureInfo.InvariantCulture);
        var phone = $"({areaCode}) 555-01{random.Next(0, 100).ToString("D2", CultureInfo.InvariantCulture)}";
        var email = $"{Local(firstName)}.{Local(lastName)}{random.Next(1, 1000).ToString(CultureInfo.InvariantCulture)}@{EmailDomain}";
        return new ContactDetails(street, city, state, zip, phone, email);
    }

    /// <summary>The ASCII letters and digits of a name in lower case (accents dropped), for an e-mail local part.</summary>
    private static string Local(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name.Normalize(NormalizationForm.FormD))
        {
            if (c < 128 && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        }

        return sb.Length == 0 ? "person" : sb.ToString();
    }
}
