/*
 * Splits X12 text into segments and walks the ISA interchange, GS/GE group and ST…SE transaction
 * envelopes. The walk yields either acknowledgement signals (from TA1 and from 997/999 sets) or
 * dispatch expectations (from all other sets). Sender and receiver codes from envelope headers are
 * reset at each new envelope so they never leak across. A 997/999 block only produces a correlated
 * signal when it is well formed; otherwise it yields an Unclassified "other" signal that still
 * carries what ids it has. The single-item readers wrap the list readers and return nothing
 * definite when the count is not exactly one.
 */
using System.Linq;
namespace Belrorex.Loft.Acceptance;

public sealed class X12AcceptanceDetector : IAcceptanceDetector
{
    private readonly AcceptanceParsing _parsing;private readonly AcceptanceReasonCodes _reasonCodes;
    public X12AcceptanceDetector(AcceptanceParsing? parsing=null,AcceptanceReasonCodes? reasonCodes=null){_parsing=parsing??new();_reasonCodes=reasonCodes??new();}
    public string Name=>"x12-999-ta1"; public string Standard=>"X12";
    private static bool IsAcknowledgment(string? type)=>type is "997" or "999";
    /// <summary>
    /// E maps to AcceptedWithWarning and P to PartiallyAccepted; M, R, W and X map to Rejected. A
    /// missing or unknown code maps to Unclassified.
    /// </summary>
    private static AcceptanceOutcome Outcome(string? code)=>code switch{"A"=>AcceptanceOutcome.Accepted,"E"=>AcceptanceOutcome.AcceptedWithWarning,"P"=>AcceptanceOutcome.PartiallyAccepted,"M" or "R" or "W" or "X"=>AcceptanceOutcome.Rejected,_=>AcceptanceOutcome.Unclassified};
    /// <summary>
    /// Several signals in one document collapse into a single Unclassified "other" signal with no
    /// responder or correlation.
    /// </summary>
    public AcceptanceSignal? ReadAcceptance(string content){var all=ReadAcceptances(content);return all.Count==0?null:all.Count==1?all[0]:new(AcceptanceOutcome.Unclassified,AcceptanceReasonCodes.Other,null,null,null);}
    public DispatchExpectation? ReadDispatch(string content){var all=ReadDispatches(content);return all.Count==1?all[0]:null;}
    public IReadOnlyList<AcceptanceSignal> ReadAcceptances(string content)
    {
        var s=Segments(content);
        var results=new List<AcceptanceSignal>();
        string? isaSender=null,gsSender=null;
        for(int i=0;i<s.Count;i++)
        {
            // A new interchange resets the group sender so a previous group's value is never
            // carried over.
            var x=s[i];if(x[0]=="ISA"){isaSender=Element(x,6);gsSender=null;continue;}
            if(x[0]=="GS"){gsSender=Element(x,2);continue;}if(x[0]=="GE"){gsSender=null;continue;}
            // For TA1, the fourth element is the response code and the first is the interchange
            // control number used as correlation.
            if(x[0]=="TA1")results.Add(Signal(x,4,isaSender,Element(x,1),null,"X12:interchange"));
            if(x[0]=="ST")
            {
                var end=BlockEnd(s,i);var type=Element(x,1);
                // The group's sender code is preferred as responder, falling back to the
                // interchange sender.
                if(IsAcknowledgment(type)) ReadAcknowledgmentBlock(s,i,end,gsSender??isaSender,results);
                // Setting the index to end-1 makes the loop resume at the block's end.
                // Non-acknowledgement sets are skipped whole, and inner AK segments are never seen
                // at top level.
                i=end-1;
            }
        }
        // Signals sharing responder, scope and a non-null correlation are reduced to one
        // Unclassified copy of the first. For example, two TA1s with the same control number
        // become one signal. Groups whose correlation is null pass through intact.
        return results.GroupBy(static s=>(s.Responder,s.CorrelationScope,s.AcknowledgedCorrelationId))
            .SelectMany(group=>group.Key.AcknowledgedCorrelationId is not null && group.Count()!=1
                ? new[]{group.First() with {Outcome=AcceptanceOutcome.Unclassified,ReasonCode="other",AcknowledgedClassHint=null}}
                : group.AsEnumerable())
            .ToArray();
    }

    private void ReadAcknowledgmentBlock(IReadOnlyList<string[]> segments,int start,int end,string? responder,List<AcceptanceSignal> results)
    {
        // The block only counts as closed when its last segment is SE and its second element
        // repeats the ST control number.
        bool countsClose=end>start+1 && segments[end-1][0]=="SE" && Element(segments[end-1],2)==Element(segments[start],2);
        var block=segments.Skip(start+1).Take(end-start-1).ToArray();
        var ak1Segments=block.Where(s=>s[0]=="AK1").ToArray();
        string? groupControlNumber=ak1Segments.Length==1?Element(ak1Segments[0],2):null;
        // A 997 answers each transaction with AK5; any other type here (999) uses IK5.
        string target=Element(segments[start],1)=="997"?"AK5":"IK5";
        var ak2Indexes=block.Select((segment,index)=>new{segment,index}).Where(x=>x.segment[0]=="AK2").Select(x=>x.index).ToArray();
        for(int i=0;i<ak2Indexes.Length;i++)
        {
            int st=ak2Indexes[i],next=i+1<ak2Indexes.Length?ak2Indexes[i+1]:block.Length;
            // Scanning stops at AK9 or SE, so the group-level AK9 is never taken as a transaction
            // response.
            var codes=block.Skip(st+1).Take(next-st-1).TakeWhile(s=>s[0] is not ("AK9" or "SE")).Where(s=>s[0] is "IK5" or "AK5").ToArray();
            // For example, ST*999*0001, AK1*HC*12, AK2*837*0021, IK5*A, AK9*A*1*1*1, SE*6*0001
            // passes every test. It yields Accepted with reason "IK5-A", correlation "0021", class
            // "837" and scope "X12:transaction:12".
            bool correlating=countsClose && ak1Segments.Length==1 && groupControlNumber!=null && Element(block[st],1) is not null && Element(block[st],2) is not null
                &&Array.FindIndex(block,s=>s[0]=="AK1")<st && !block.Take(st).Any(s=>s[0]=="AK9") && codes.Length==1 && codes[0][0]==target;
            results.Add(correlating
                ? Signal(codes[0],1,responder,Element(block[st],2),Element(block[st],1),$"X12:transaction:{groupControlNumber}")
                : new AcceptanceSignal(AcceptanceOutcome.Unclassified,AcceptanceReasonCodes.Other,responder,Element(block[st],2),Element(block[st],1)){CorrelationScope="X12:transaction:"+(groupControlNumber??"unknown")});
        }
        // A block with no AK2 is read as a group-level answer. It takes its code from a single AK9
        // and is correlated by the AK1 group control number.
        if(ak2Indexes.Length==0)
        {
            var finals=block.Where(s=>s[0]=="AK9").ToArray();
            results.Add(!countsClose || ak1Segments.Length!=1 || groupControlNumber is null || finals.Length!=1
                ? new AcceptanceSignal(AcceptanceOutcome.Unclassified,AcceptanceReasonCodes.Other,responder,groupControlNumber,null){CorrelationScope="X12:group"}
                : Signal(finals[0],1,responder,groupControlNumber,null,"X12:group"));
        }
    }
    public IReadOnlyList<DispatchExpectation> ReadDispatches(string content)
    {
        var s=Segments(content);
        var results=new List<DispatchExpectation>();
        string? isaReceiver=null,gsReceiver=null,groupControlNumber=null;
        for(int i=0;i<s.Count;i++)
        {
            var x=s[i];
            if(x[0]=="ISA"){isaReceiver=Element(x,8);groupControlNumber=null;gsReceiver=null;continue;}
            if(x[0]=="GS"){gsReceiver=Element(x,3);groupControlNumber=Element(x,6);continue;}if(x[0]=="GE"){groupControlNumber=null;gsReceiver=null;continue;}
            if(x[0]!="ST")continue;
            int end=BlockEnd(s,i);
            string? type=Element(x,1);string? id=Element(x,2);
            // Only a closed, non-acknowledgement set whose SE repeats its control number becomes
            // an expectation.
            if(!IsAcknowledgment(type) && id!=null && s[end-1][0]=="SE" && Element(s[end-1],2)==id)
                results.Add(new DispatchExpectation(id,gsReceiver??isaReceiver){MessageClassHint=type,CorrelationScope="X12:transaction:"+(groupControlNumber??"unknown")});
            i=end-1;
        }
        return results;
    }
    private AcceptanceSignal Signal(string[] segment,int codeIndex,string? responder,string? correlation,string? messageClass,string scope)
    {
        // A missing code gives reason "IK5-" (or similar), which Normalize turns into Other, and
        // Outcome(null) gives Unclassified.
        string? raw=Element(segment,codeIndex)?.ToUpperInvariant();
        return new(Outcome(raw),_reasonCodes.Normalize(segment[0]+"-"+raw),responder,correlation,messageClass){CorrelationScope=scope};
    }
    /// <summary>
    /// Returns an exclusive end index, just past SE or at the next envelope segment. For example,
    /// ST at 3 and SE at 8 give 9, while a GE at 7 with no SE gives 7.
    /// </summary>
    private static int BlockEnd(IReadOnlyList<string[]> segments,int start){int i=start+1;while(i<segments.Count && segments[i][0] is not ("ST" or "GS" or "GE" or "ISA" or "IEA")){if(segments[i++][0]=="SE")break;}return i;}
    private static IReadOnlyList<string[]> Segments(string content)
    {
        if(content.Length>AcceptanceXmlReader.MaximumCharacters || string.IsNullOrWhiteSpace(content))return Array.Empty<string[]>();
        string trimmed=content.TrimStart();
        // The element separator is the character right after "ISA", with '*' as the default.
        // Segments are always split on '~' and line breaks.
        char separator=trimmed.Length>3 && trimmed.StartsWith("ISA",StringComparison.Ordinal)?trimmed[3]:'*';
        return content.Split(new[]{'~','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(static s=>s.Trim()).Where(static s=>s.Length>0).Select(s=>s.Split(separator)).ToArray();
    }
    private string? Element(string[] segment,int index)=>_parsing.Field(segment,index);
}
