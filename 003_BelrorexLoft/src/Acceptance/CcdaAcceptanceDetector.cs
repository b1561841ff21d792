/*
 * Classifies an XDS registry response as an acceptance outcome, and separately pulls the
 * correlation id out of an outbound clinical document. ReadAcceptance unwraps a SOAP envelope when
 * one is present. It takes the single Body child as the response and a single WS-Addressing
 * RelatesTo header as the correlation id. It then maps the status attribute to an outcome that
 * registry errors can downgrade. Both methods parse through the shared AcceptanceXmlReader and
 * return null for anything they do not recognise.
 */
using System.Linq;
using System.Xml.Linq;

namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Acceptance detector for CDA documents (CCDA/C-CDA) transported over IHE XDS. It reads the
/// ebXML <c>RegistryResponse</c>, either bare or inside a SOAP 1.1/1.2 envelope whose WS-Addressing
/// <c>RelatesTo</c> header carries the correlation id. It also reads the <c>ClinicalDocument/id</c>
/// of an outbound document.
/// </summary>
public sealed class CcdaAcceptanceDetector : IAcceptanceDetector
{
    private readonly AcceptanceXmlReader _xml;
    private readonly AcceptanceReasonCodes _reasonCodes;

    public CcdaAcceptanceDetector(AcceptanceXmlReader? xml = null, AcceptanceReasonCodes? reasonCodes = null)
    {
        _xml = xml ?? new AcceptanceXmlReader();
        _reasonCodes = reasonCodes ?? new AcceptanceReasonCodes();
    }

    public string Name => "ccda-xds-receipt";

    public string Standard => "CCDA";

    public AcceptanceSignal? ReadAcceptance(string content)
    {
        var document = _xml.Read(content);
        if (document is null)
        {
            return null;
        }

        XElement response = document;
        string? correlationId = null;

        if (document.Name.LocalName == "Envelope" && IsSoapNamespace(document.Name.NamespaceName))
        {
            // Take(2) is enough to tell one Body child from several. An empty Body or one with
            // several children yields null rather than a guess.
            var body = _xml.Child(document, "Body")?.Elements().Take(2).ToArray();
            if (body is not { Length: 1 })
            {
                return null;
            }

            response = body[0];
            // Only a lone RelatesTo header is used. Zero or two of them leave the correlation id
            // null but do not reject the response.
            var soapHeader = _xml.Child(document, "Header")?.Elements().Where(e => e.Name.LocalName == "RelatesTo" && IsAddressingNamespace(e.Name.NamespaceName)).Take(2).ToArray();
            if (soapHeader is { Length: 1 })
            {
                correlationId = _xml.Text(soapHeader[0]);
            }
        }

        // ebXML RegistryResponse, either unqualified or in the registry namespace.
        var isRegistryResponse = response.Name.LocalName == "RegistryResponse"
            && response.Name.NamespaceName is "" or "urn:oasis:names:tc:ebxml-regrep:xsd:rs:3.0";
        if (!isRegistryResponse)
        {
            return null;
        }

        // A bare, unqualified response carries its correlation in a RelatesTo child. An enveloped
        // or namespaced response keeps whatever the SOAP header gave, possibly null.
        if (ReferenceEquals(document, response) && response.Name.NamespaceName == "")
        {
            correlationId = _xml.Text(_xml.Child(response, "RelatesTo"));
        }

        const string statusPrefix = "urn:oasis:names:tc:ebxml-regrep:ResponseStatusType:";
        var statusAttribute = (string?)response.Attribute("status");
        if (statusAttribute is null)
        {
            return null;
        }

        // The full URN and the short form reduce to the same token, so
        // "urn:oasis:names:tc:ebxml-regrep:ResponseStatusType:PartialSuccess" becomes
        // "PartialSuccess". Matching is case-sensitive, so "success" falls to Unclassified.
        var status = statusAttribute.StartsWith(statusPrefix, StringComparison.Ordinal)
            ? statusAttribute[statusPrefix.Length..]
            : statusAttribute;

        AcceptanceOutcome outcome = status switch
        {
            "Success" => AcceptanceOutcome.Accepted,
            "PartialSuccess" => AcceptanceOutcome.PartiallyAccepted,
            "Failure" => AcceptanceOutcome.Rejected,
            _ => AcceptanceOutcome.Unclassified,
        };

        // Errors come from the RegistryErrorList when there is exactly one, and otherwise straight
        // from the response. More than one list forces Unclassified. Both lookups use the
        // response's own namespace.
        var errorLists = response.Elements(response.Name.Namespace + "RegistryErrorList").Take(2).ToArray();
        var scope = errorLists.Length == 1 ? errorLists[0] : response;
        var errors = scope.Elements(response.Name.Namespace + "RegistryError").ToArray();
        if (errorLists.Length > 1)
        {
            outcome = AcceptanceOutcome.Unclassified;
        }

        // A Success status stays positive only if every error is a warning. Three warnings give
        // AcceptedWithWarning, while two warnings and one error give Unclassified.
        if (outcome == AcceptanceOutcome.Accepted && errors.Length > 0)
        {
            outcome = errors.All(e => (string?)e.Attribute("severity") is "Warning" or "urn:oasis:names:tc:ebxml-regrep:ErrorSeverityType:Warning")
                ? AcceptanceOutcome.AcceptedWithWarning
                : AcceptanceOutcome.Unclassified;
        }

        // The first error that carries an errorCode supplies the reason. With none, the reason is
        // built from the status token, for example "XDS-Failure".
        var errorCode = errors.Select(e => (string?)e.Attribute("errorCode")).FirstOrDefault(c => c is not null);
        var reason = _reasonCodes.Normalize(errorCode ?? "XDS-" + status);
        return new AcceptanceSignal(outcome, reason, Responder: null, AcknowledgedCorrelationId: correlationId, AcknowledgedClassHint: null);
    }

    public DispatchExpectation? ReadDispatch(string content)
    {
        var document = _xml.Read(content);
        // A null document fails the first comparison, so the namespace check never dereferences
        // it.
        if (document?.Name.LocalName != "ClinicalDocument" || document.Name.NamespaceName is not ("" or "urn:hl7-org:v3"))
        {
            return null;
        }

        var documentId = _xml.Child(document, "id");
        var extension = (string?)documentId?.Attribute("extension");
        var root = (string?)documentId?.Attribute("root");
        // extension wins over root, so an id with both yields the extension. With neither, no
        // expectation is produced.
        var correlationId = extension ?? root;
        return correlationId is null ? null : new DispatchExpectation(correlationId, null);
    }

    private static bool IsSoapNamespace(string ns) =>
        ns is "http://schemas.xmlsoap.org/soap/envelope/" or "http://www.w3.org/2003/05/soap-envelope";

    private static bool IsAddressingNamespace(string ns) =>
        ns is "http://www.w3.org/2005/08/addressing" or "http://schemas.xmlsoap.org/ws/2004/08/addressing";
}
