using Belrorex.Core.Application.Services.DeIdentification;
using Belrorex.Core.Domain.DeIdentification;
using Xunit;

namespace Belrorex.Tests.Hl7;

public class DeIdentificationTests
{
    private const string Message =
        "MSH|^~\\&|APP|FAC|RECV|RFAC|20240101120000||ADT^A01|MSG0001|P|2.5.1\r" +
        "PID|1||123456^^^FAC^MR||DOE^JANE||19800215|F|||1 MAIN ST^^SPRINGFIELD^IL^62701||555-123-4567|||||ACC99\r" +
        "NTE|1||Patient Jane Doe called from home\r" +
        "PV1|1|I|WARD1^101^A||||||||||||||||V123|||||||||||||||||||||||||20240101100000";

    [Fact]
    public async Task Hl7_identifiers_names_and_contacts_are_replaced_and_dates_shifted()
    {
        var service = new DeIdentificationService();
        var result = await service.DeIdentifyMessagesAsync([Message, Message],
            new DeIdentificationOptions { Salt = "s", DateShift = TimeSpan.FromDays(10) });

        Assert.True(result.IsSuccess);
        var clean = result.Value.DeIdentifiedMessages[0];
        foreach (var phi in new[] { "123456", "DOE", "JANE", "MAIN ST", "555-123-4567", "ACC99", "V123", "called from home" })
            Assert.DoesNotContain(phi, clean);
        Assert.Contains("|ID000001^^^FAC^MR|", clean);
        Assert.Contains("|19800225|", clean);
        Assert.Contains("|20240111100000", clean);
        Assert.Contains("|[REDACTED]", clean);
        Assert.Equal("20240101120000", clean.Split('|')[6]);
        // One run gives one value the same pseudonym in every message.
        Assert.Equal(clean, result.Value.DeIdentifiedMessages[1]);
        Assert.Equal(4, result.Value.Statistics.DatesShifted);
    }

    [Fact]
    public void Fhir_resource_ids_and_references_keep_matching_across_resources()
    {
        var service = new DeIdentificationService();
        var context = new DeIdentificationContext { Salt = "s", DateShift = TimeSpan.FromDays(-1) };

        var patient = service.DeIdentifyMessage(
            """{"resourceType":"Patient","id":"p1","identifier":[{"value":"MRN1"}],"name":[{"family":"Doe","given":["Jane"]}],"telecom":[{"value":"555"}],"birthDate":"1980-02-15"}""",
            context).Value;
        var observation = service.DeIdentifyMessage(
            """{"resourceType":"Observation","id":"o1","subject":{"reference":"Patient/p1"},"note":[{"text":"Jane said"}],"effectiveDateTime":"2024-01-02T10:00:00Z"}""",
            context).Value;

        Assert.Contains("\"id\":\"deid-000001\"", patient);
        Assert.Contains("\"reference\":\"Patient/deid-000001\"", observation);
        Assert.Contains("\"birthDate\":\"1980-02-14\"", patient);
        Assert.Contains("\"effectiveDateTime\":\"2024-01-01T10:00:00Z\"", observation);
        foreach (var phi in new[] { "MRN1", "Doe", "Jane", "telecom" })
            Assert.DoesNotContain(phi, patient + observation);
        Assert.True(context.ContainsFreeText);
    }
}
