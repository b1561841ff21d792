/*
 * Reads NCPDP SCRIPT XML in both directions from one envelope shape: a Message root whose Body has
 * exactly one child in the root's namespace. If that child is Error, Status or Verify,
 * ReadAcceptance builds a signal; any other child makes ReadDispatch yield the Header's MessageID
 * and To. Because the two child-name tests are exact opposites, no content yields a result from
 * both methods.
 */
using System.Xml.Linq;
using System.Linq;
namespace Belrorex.Loft.Acceptance;

public sealed class NcpdpAcceptanceDetector : IAcceptanceDetector
{
    private readonly AcceptanceXmlReader _xml;
    private readonly AcceptanceReasonCodes _reasonCodes;

    /// <summary>
    /// When no collaborators are passed, default instances are created.
    /// </summary>
    public NcpdpAcceptanceDetector(AcceptanceXmlReader? xml=null,AcceptanceReasonCodes? reasonCodes=null){_xml=xml??new();_reasonCodes=reasonCodes??new();}
    public string Name=>"ncpdp-script-response"; public string Standard=>"NCPDP";

    public AcceptanceSignal? ReadAcceptance(string content)
    {
        if(_xml.Read(content) is not {Name.LocalName:"Message"} root)return null;
        var body=_xml.Child(root,"Body")?.Elements().ToArray();
        if(body is null || body.Length!=1 || body[0].Name.Namespace!=root.Name.Namespace)return null;
        var payload=body[0];
        bool error=payload.Name.LocalName=="Error";
        bool status=payload.Name.LocalName=="Status";
        bool verify=payload.Name.LocalName=="Verify";
        if(!error && !status && !verify)return null;
        var header=_xml.Child(root,"Header");
        // Status and Verify both count as Accepted; only Error is Errored.
        var outcome=error?AcceptanceOutcome.Errored:AcceptanceOutcome.Accepted;
        // Only an all-digit Error Code is kept. For example, "900" becomes "NCPDP-900", while
        // "1234" gives "NCPDP-1234", which is too long for Normalize and becomes Other. A missing
        // or non-numeric code is passed as null and also becomes Other. The responder comes from
        // Header From, and the correlation comes from RelatesToMessageID.
        return new(outcome,error?_reasonCodes.Normalize(NumericCodeOrNull(_xml.Text(_xml.Child(payload,"Code")))):_reasonCodes.Normalize(verify?"VERIFY":"STATUS"),_xml.Text(_xml.Child(header,"From")),_xml.Text(_xml.Child(header,"RelatesToMessageID")),null);
    }

    public DispatchExpectation? ReadDispatch(string content)
    {
        if(_xml.Read(content) is not {Name.LocalName:"Message"} root)return null;
        var body=_xml.Child(root,"Body")?.Elements().ToArray();
        if(body is null || body.Length!=1 || body[0].Name.Namespace!=root.Name.Namespace || body[0].Name.LocalName is "Error" or "Status" or "Verify")return null;
        var header=_xml.Child(root,"Header");var id=_xml.Text(_xml.Child(header,"MessageID"));
        // A dispatch without a MessageID cannot be correlated, so null is returned.
        return id is null?null:new(id,_xml.Text(_xml.Child(header,"To")));
    }

    /// <summary>
    /// char.IsDigit also accepts non-ASCII digits, but Normalize then reduces such codes to Other.
    /// </summary>
    private static string? NumericCodeOrNull(string? raw)=>string.IsNullOrEmpty(raw) || !raw.All(char.IsDigit)?null:"NCPDP-"+raw;
}
