/*
 * Turns incoming alerts into investigation-case candidates and forwards case reads and workflow
 * changes to a repository. When an alert arrives, RecordAlertAsync calls IngestAsync, which uses
 * ToCandidate to parse the alert's details, its raw message header and its file path into an
 * AlertOccurrenceCandidate with SHA-256 keys and a single finding. Read methods pass straight
 * through to the repository. Each state-changing method first resolves the alert's workspace,
 * checks the actor's capability through the member directory and role policy, and only then
 * delegates. The service holds no mutable state beyond its injected dependencies.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Alerts.Investigation;

public sealed partial class AlertCaseService : IAlertCaseService, IAlertHistorySink
{
    /// <summary>
    /// LocalWorkspace is the workspace given to every ingested candidate and is part of the
    /// fingerprint hash. It is also the fallback when a stored alert has no workspace, and the only
    /// workspace checked when evidence is revealed.
    /// </summary>
    private readonly IAlertCaseRepository _repository; private readonly ILogger<AlertCaseService> _logger; private readonly IAlertWorkspaceMemberDirectory _members; private readonly IAlertRolePolicy _rolePolicy; private const string LocalWorkspace = "local";
    public AlertCaseService(IAlertCaseRepository repository, ILogger<AlertCaseService> logger, IAlertWorkspaceMemberDirectory members, IAlertRolePolicy rolePolicy) { _repository=repository; _logger=logger; _members=members; _rolePolicy=rolePolicy; }

    /// <summary>
    /// Ingest failures are logged and not rethrown, so the caller never learns of them. No
    /// cancellation token is passed on.
    /// </summary>
    public async Task RecordAlertAsync(LoftAlert alert)
    {
        var result = await IngestAsync(alert);
        if (result.IsFailure) _logger.LogError("Failed to persist Loft investigation alert: {Error}", result.Error.Message);
    }

    public Task<Core.Result<AlertCaseRecord>> IngestAsync(LoftAlert alert, CancellationToken cancellationToken = default) => _repository.IngestAsync(ToCandidate(alert), cancellationToken);
    /// <summary>
    /// The `with` expression builds a copy, so the caller's query is left unchanged; a Limit of 0
    /// becomes 1 and 500 becomes 200.
    /// </summary>
    public Task<Core.Result<AlertCasePage>> QueryAsync(AlertCaseQuery query, CancellationToken cancellationToken = default) => _repository.QueryAsync(query with { Limit = Math.Clamp(query.Limit,1,200) }, cancellationToken);
    public Task<Core.Result<AlertCaseDetail>> GetAsync(Guid alertId, CancellationToken cancellationToken = default) => _repository.GetAsync(alertId, cancellationToken);
    public Task<Core.Result<IReadOnlyList<AlertOccurrenceRecord>>> GetOccurrencesAsync(Guid alertId, CancellationToken cancellationToken = default) => _repository.GetOccurrencesAsync(alertId, cancellationToken);
    public Task<Core.Result<IReadOnlyList<AlertActivityRecord>>> GetActivityAsync(Guid alertId, CancellationToken cancellationToken = default) => _repository.GetActivityAsync(alertId, cancellationToken);
    /// <summary>
    /// Only a reveal request is authorized, and it is checked against the local workspace, not the
    /// occurrence's own workspace. Non-reveal reads go to the repository with no capability check.
    /// </summary>
    public async Task<Core.Result<AlertEvidenceRecord>> GetEvidenceAsync(Guid occurrenceId, bool reveal, string actorId, CancellationToken cancellationToken = default)
    { if(reveal){var role=await AuthorizeAsync(LocalWorkspace,actorId,AlertCapability.RevealEvidence,cancellationToken); if(role.IsFailure) return Core.Result<AlertEvidenceRecord>.Failure(role.Error.Message);} return await _repository.GetEvidenceAsync(occurrenceId,reveal,actorId,cancellationToken); }
    /// <summary>
    /// Authorization loads the alert to find its workspace before anything else. expectedVersion is
    /// passed to the repository unchanged.
    /// </summary>
    public async Task<Core.Result<AlertCaseRecord>> AcknowledgeAsync(Guid alertId,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.Acknowledge,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertCaseRecord>.Failure(workspace.Error.Message);return await _repository.AcknowledgeAsync(alertId,actorId,expectedVersion,cancellationToken);}
    /// <summary>
    /// A null assignee skips the membership check. A non-null assignee must match a member of the
    /// alert's workspace by UserId; an empty member list rejects every assignee.
    /// </summary>
    public async Task<Core.Result<AlertCaseRecord>> AssignAsync(Guid alertId,AlertAssignee? assignee,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.Assign,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertCaseRecord>.Failure(workspace.Error.Message);if(assignee is not null){var members=await _members.ListAsync(workspace.Value,cancellationToken);if(members.All(member=>member.UserId!=assignee.UserId))return Core.Result<AlertCaseRecord>.Failure("Assignee is not an authorized workspace member.");}return await _repository.AssignAsync(alertId,assignee,actorId,expectedVersion,cancellationToken);}
    public async Task<Core.Result<AlertCaseRecord>> SetStatusAsync(Guid alertId,AlertCaseStatus status,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.ChangeStatus,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertCaseRecord>.Failure(workspace.Error.Message);return await _repository.SetStatusAsync(alertId,status,actorId,expectedVersion,cancellationToken);}
    public async Task<Core.Result<AlertNoteRecord>> AddNoteAsync(Guid alertId,string body,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.AddNote,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertNoteRecord>.Failure(workspace.Error.Message);return await _repository.AddNoteAsync(alertId,body,actorId,expectedVersion,cancellationToken);}
    /// <summary>
    /// A preview requires the same CreateSilence capability as creating a silence, but it takes no
    /// expected version because nothing is written.
    /// </summary>
    public async Task<Core.Result<AlertSilencePreview>> PreviewSilenceAsync(Guid alertId,AlertSilenceScope scope,string actorId,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.CreateSilence,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertSilencePreview>.Failure(workspace.Error.Message);return await _repository.PreviewSilenceAsync(alertId,scope,cancellationToken);}
    public async Task<Core.Result<AlertSilenceRecord>> CreateSilenceAsync(Guid alertId,AlertSilenceScope scope,string reason,DateTime expiresAt,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.CreateSilence,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertSilenceRecord>.Failure(workspace.Error.Message);return await _repository.CreateSilenceAsync(alertId,scope,reason,expiresAt,actorId,expectedVersion,cancellationToken);}
    public async Task<Core.Result<AlertCaseRecord>> ResolveAsync(Guid alertId,AlertResolutionCode resolutionCode,string note,string actorId,long expectedVersion,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.Resolve,cancellationToken);if(workspace.IsFailure)return Core.Result<AlertCaseRecord>.Failure(workspace.Error.Message);return await _repository.ResolveAsync(alertId,resolutionCode,note,actorId,expectedVersion,cancellationToken);}
    /// <summary>
    /// Runs only the capability check for bulk operations and drops the resolved workspace id,
    /// keeping just success or the failure message.
    /// </summary>
    public async Task<Core.Result> AuthorizeBulkAsync(Guid alertId,string actorId,CancellationToken cancellationToken=default){var workspace=await AuthorizeForAlertAsync(alertId,actorId,AlertCapability.BulkOperate,cancellationToken);return workspace.IsFailure ? Core.Result.Failure(workspace.Error.Message) : Core.Result.Success();}
    /// <summary>
    /// A failed lookup, such as an unknown alert, returns the repository's message. A null
    /// WorkspaceId falls back to "local". On success the workspace id is returned so callers like
    /// AssignAsync can reuse it.
    /// </summary>
    private async Task<Core.Result<string>> AuthorizeForAlertAsync(Guid alertId,string actorId,AlertCapability capability,CancellationToken cancellationToken)
    {var detail=await _repository.GetAsync(alertId,cancellationToken);if(detail.IsFailure)return Core.Result<string>.Failure(detail.Error.Message);var workspaceId=detail.Value.Alert.WorkspaceId ?? LocalWorkspace;var authorized=await AuthorizeAsync(workspaceId,actorId,capability,cancellationToken);return authorized.IsFailure ? Core.Result<string>.Failure(authorized.Error.Message) : Core.Result<string>.Success(workspaceId);}
    /// <summary>
    /// The directory's lookup result goes, as returned, to AlertAuthorization.Evaluate, which
    /// decides the role or failure from the policy and the capability.
    /// </summary>
    private async Task<Core.Result<AlertRole>> AuthorizeAsync(string workspaceId,string actorId,AlertCapability capability,CancellationToken cancellationToken)
        {var member=await _members.FindMemberAsync(workspaceId,actorId,cancellationToken);return AlertAuthorization.Evaluate(member,_rolePolicy,capability,workspaceId,actorId);}
    /// <summary>
    /// Holds MSH values as raw field text; every property stays null when there is no raw message
    /// or no MSH line.
    /// </summary>
    private sealed record HeaderContext { public string? SendingApplication { get; init; } public string? SendingFacility { get; init; } public string? ReceivingApplication { get; init; } public string? ReceivingFacility { get; init; } public string? MessageType { get; init; } public string? MessageControlId { get; init; } public string? Version { get; init; } }

    /// <summary>
    /// Each value is taken from the first source that yields one. The location comes from the first
    /// structured violation, then from a segment reference in the first detail line, then
    /// "message". The rule id follows the same order and falls back to the normalized AlertKind.
    /// The message falls back from the violation, to the first detail, to the summary.
    /// </summary>
    private AlertOccurrenceCandidate ToCandidate(LoftAlert alert)
    {
        // Only the first validation error feeds the finding; any others are not carried into the
        // candidate.
        var violation = alert.StructuredDetails?.ValidationErrors.FirstOrDefault();
        var location = violation?.Location ?? ParseLocation(alert.Details.FirstOrDefault()) ?? "message";
        var ruleId = violation?.RuleId ?? ParseRuleId(alert.Details.FirstOrDefault()) ?? NormalizeRule(alert.AlertKind);
        var message = violation?.Message ?? alert.Details.FirstOrDefault() ?? alert.Summary;
        var alertClass = Classify(alert, ruleId, location, message);
        var subject = ParseSubject(alert, location, message);
        var (observed, expected) = ParseObservedExpected(message);
        var severity = NormalizeSeverity(violation?.Severity ?? alert.Severity);
        var raw = alert.StructuredDetails?.OriginalMessage;
        var headers = ParseMsh(raw);
        var interfaceId = alert.InterfaceId ?? InferInterfaceId(alert.FilePath);
        var interfaceName = HumanizeInterface(interfaceId);
        // The delivery state depends only on the class: DeliveryTransport means Failed, and every
        // other class means Delivered.
        var deliveryState = alertClass == AlertCaseClass.DeliveryTransport ? AlertDeliveryState.Failed : AlertDeliveryState.Delivered;
        // The finding Id is derived from rule, location and message, so the same finding text
        // always yields the same Guid.
        var finding = new AlertFindingRecord {
            Id = DeterministicGuid($"{ruleId}|{location}|{message}"), Subject = subject,
            Locator = new() { Kind = LocatorKind(location, raw), Path = location, DisplayLabel = HumanizeLocation(location) },
            Observed = observed, Expected = expected,
            Rule = new() { Id = ruleId, Source = IsDriftRule(ruleId) ? "baseline-drift" : alertClass == AlertCaseClass.DeliveryTransport ? "transport-policy" : "deterministic-rule", AuthorityLabel = IsDriftRule(ruleId) ? "Established interface baseline" : "Loft rule catalog" }, Message = message };
        // The source key identifies this specific occurrence: UTC round-trip timestamp, interface,
        // summary, rule, location and the raw message (or the file path when there is none),
        // joined with the U+001F unit separator.
        string sourceHash = Hash(string.Join('\u001f',alert.Timestamp.ToUniversalTime().ToString("O"),interfaceId,alert.Summary,ruleId,location,raw ?? alert.FilePath));
        // The fingerprint leaves out the timestamp and raw text, so repeats of the same issue
        // share a key. The subject code is preferred over its label, and a missing expected value
        // becomes "none".
        string fingerprintHash = Hash(string.Join('\u001f',LocalWorkspace,interfaceId,alertClass,ruleId,location,subject?.Code ?? subject?.Label,expected ?? "none"));
        return new AlertOccurrenceCandidate
        {
            SourceKey=sourceHash, FingerprintKey=fingerprintHash,
            WorkspaceId=LocalWorkspace, InterfaceId=interfaceId, InterfaceName=interfaceName,
            FacilityName=headers.SendingFacility ?? InferFacility(interfaceName), ChannelName=InferChannel(alert,interfaceName),
            AlertClass=alertClass, AlertKind=NormalizeKind(alert.AlertKind),
            SourceSeverity=severity, EffectiveSeverity=severity, SeverityPolicyId="loft-default", SeverityPolicyVersion="1",
            Title=BuildTitle(alertClass,subject,location,message), ObservedAt=alert.Timestamp.ToUniversalTime(),
            DataClassification=ClassifyData(raw,alert.FilePath),
            MessageControlId=headers.MessageControlId, CorrelationId=headers.MessageControlId,
            SendingApplication=headers.SendingApplication ?? alert.SendingApplication, SendingFacility=headers.SendingFacility,
            ReceivingApplication=headers.ReceivingApplication, ReceivingFacility=headers.ReceivingFacility,
            MessageType=headers.MessageType ?? alert.MessageType,
            Standard=raw?.StartsWith("MSH",StringComparison.Ordinal)==true?"HL7 v2":InferStandard(alert.MessageType,raw), StandardVersion=headers.Version,
            Transport=alertClass==AlertCaseClass.DeliveryTransport?"MLLP":InferTransport(alert.FilePath),
            DeliveryState=deliveryState, AcknowledgementState=deliveryState==AlertDeliveryState.Failed?AlertAcknowledgementState.Unknown:AlertAcknowledgementState.Accepted,
            EvidenceFormat=InferEvidenceFormat(raw), EvidenceContent=raw, Findings=[finding]
        };
    }

    /// <summary>
    /// The upper-cased text of kind, rule, location and message is tested in order, and the first
    /// match wins. For example, rule "SEM-UNIT" at location "PID.3" is ClinicalContent, not
    /// PatientIdentity. "ROUT" also matches ROUTE and ROUTING. Anything unmatched is
    /// StructuralConformance.
    /// </summary>
    private AlertCaseClass Classify(LoftAlert alert,string ruleId,string location,string message)
    {
        var v=$"{alert.AlertKind} {ruleId} {location} {message}".ToUpperInvariant();
        if(v.Contains("SEM-") || v.Contains("CLINICAL")) return AlertCaseClass.ClinicalContent;
        if(v.Contains("IDENTITY") || v.Contains("MRN") || v.Contains("ASSIGNING AUTHORITY") || location.StartsWith("PID",StringComparison.OrdinalIgnoreCase)) return AlertCaseClass.PatientIdentity;
        if(v.Contains("ROUT") || v.Contains("SENDING FACILITY") || v.Contains("PROVENANCE")) return AlertCaseClass.RoutingProvenance;
        if(v.Contains("DRIFT") || v.Contains("BASELINE")) return AlertCaseClass.VendorSchemaDrift;
        if(v.Contains("DELIVERY") || v.Contains("TRANSPORT") || v.Contains("DEAD-INTERFACE") || v.Contains("ACK LATENCY")) return AlertCaseClass.DeliveryTransport;
        if(v.Contains("SECURITY") || v.Contains("POLICY")) return AlertCaseClass.SecurityPolicy;
        return AlertCaseClass.StructuralConformance;
    }

    /// <summary>
    /// Matches code 2823-3 only when it sits after a field or component separator and is followed
    /// by "^".
    /// </summary>
    [GeneratedRegex(@"(?:\||\^)(2823-3)\^")] private partial Regex LoincRegex();
    /// <summary>
    /// The lazy left part ends at the first "→" or "-&gt;", and the right part runs to the end of
    /// the string.
    /// </summary>
    [GeneratedRegex(@"(.+?)\s*(?:→|->)\s*(.+)$")] private partial Regex ArrowRegex();
    [GeneratedRegex(@"Unit\s+'([^']+)'.*expected\s+'?([^'.,;]+)'?",RegexOptions.IgnoreCase)] private partial Regex UnitExpectedRegex();
    [GeneratedRegex(@"^(.+?)\s+was observed;\s*expected\s+(.+)$",RegexOptions.IgnoreCase)] private partial Regex ObservedExpectedRegex();

    /// <summary>
    /// Searches the raw message when there is one, otherwise the message text. A LOINC match takes
    /// priority over the location; "PID", "MSH" and "OBX" prefixes give fixed labels. Other
    /// locations, including the "message" fallback, yield null.
    /// </summary>
    private AlertSubject? ParseSubject(LoftAlert alert,string location,string message)
    {
        var raw=alert.StructuredDetails?.OriginalMessage ?? message; var loinc=LoincRegex().Match(raw);
        if(loinc.Success) return new() { Label=loinc.Groups[1].Value=="2823-3"?"Potassium":"Observation",Code=loinc.Groups[1].Value,CodingSystem="LOINC" };
        if(location.StartsWith("PID",StringComparison.OrdinalIgnoreCase)) return new AlertSubject { Label="Patient identity" };
        if(location.StartsWith("MSH",StringComparison.OrdinalIgnoreCase)) return new AlertSubject { Label="Message provenance" };
        if(location.StartsWith("OBX",StringComparison.OrdinalIgnoreCase)) return new AlertSubject { Label="Observation result" };
        return null;
    }

    /// <summary>
    /// Tries three phrasings in order and returns the tuple in observed-then-expected order.
    /// "Sending facility X was observed; expected Y" gives ("X","Y"). "mmol/L -&gt; mEq/L" gives
    /// observed "mEq/L" and expected "mmol/L", because the left side is read as expected. "Unit
    /// 'mg' ... expected 'g'" gives ("mg","g"). Any other text is returned whole with no expected
    /// value.
    /// </summary>
    private (string Observed,string? Expected) ParseObservedExpected(string message)
    {
        var match=ObservedExpectedRegex().Match(message);
        // A leading field label is removed so the observed part holds only the value. Any observed
        // text mentioning an absent timestamp is replaced by "Absent".
        if(match.Success){ var o=match.Groups[1].Value.Trim(); var e=match.Groups[2].Value.Trim(); foreach(var label in new[]{"Assigning authority ","Sending application ","Sending facility "}) if(o.StartsWith(label,StringComparison.OrdinalIgnoreCase)) o=o[label.Length..]; if(o.Contains("timestamp is absent",StringComparison.OrdinalIgnoreCase)) o="Absent"; return (o,e);}        
        var arrow=ArrowRegex().Match(message); if(arrow.Success) return (arrow.Groups[2].Value.Trim(),arrow.Groups[1].Value.Trim());
        var unit=UnitExpectedRegex().Match(message); if(unit.Success) return (unit.Groups[1].Value.Trim(),unit.Groups[2].Value.Trim());
        return (message.Trim(), null);
    }

    /// <summary>
    /// Arms are tested top to bottom. The ".14" arm is reached only by classes not matched earlier,
    /// such as ClinicalContent without that code or VendorSchemaDrift whose location does not end
    /// in ".6". A non-blank message becomes the title, shortened by TrimTitle.
    /// </summary>
    private string BuildTitle(AlertCaseClass alertClass,AlertSubject? subject,string location,string message) => alertClass switch
    {
        AlertCaseClass.ClinicalContent when subject?.Code=="2823-3" => "Potassium result uses an unexpected unit",
        AlertCaseClass.VendorSchemaDrift when location.EndsWith(".6",StringComparison.OrdinalIgnoreCase)=>"WBC unit representation changed",
        AlertCaseClass.PatientIdentity=>"Patient identifier authority changed",
        AlertCaseClass.RoutingProvenance=>"Message sender does not match the interface contract",
        AlertCaseClass.DeliveryTransport=>"Acknowledgment latency exceeded the interface policy",
        _ when location.EndsWith(".14",StringComparison.OrdinalIgnoreCase)=>"Result timestamp is invalid or absent",
        _ when !string.IsNullOrWhiteSpace(message)=>TrimTitle(message),
        _=>"Interface finding requires review"
    };

    /// <summary>
    /// Uses the first CR- or LF-separated line beginning with "MSH" and splits it on '|'. Because
    /// MSH-1 is the separator itself, index n holds MSH-(n+1): index 2 is MSH-3 sending
    /// application, index 8 is MSH-9 message type, index 9 is MSH-10 control id, and index 11 is
    /// MSH-12 version.
    /// </summary>
    private HeaderContext ParseMsh(string? raw)
    {
        if(string.IsNullOrWhiteSpace(raw)) return new HeaderContext();
        var line=raw.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(line=>line.StartsWith("MSH",StringComparison.Ordinal));
        if(line is null) return new HeaderContext();
        var f=line.Split('|');
        return new HeaderContext { SendingApplication=Field(f,2),SendingFacility=Field(f,3),ReceivingApplication=Field(f,4),ReceivingFacility=Field(f,5),MessageType=Field(f,8),MessageControlId=Field(f,9),Version=Field(f,11)};
    }
    /// <summary>
    /// Returns null for an index past the end or a blank field.
    /// </summary>
    private string? Field(string[] fields,int index)=>index<fields.Length && !string.IsNullOrWhiteSpace(fields[index]) ? fields[index] : null;
    /// <summary>
    /// Trims and lower-cases before matching: " ERROR " becomes "error". Null or any other value
    /// becomes "warning".
    /// </summary>
    private string NormalizeSeverity(string? severity)=>severity?.Trim().ToLowerInvariant() switch{"critical"=>"critical","error"=>"error","info"=>"info",_=>"warning"};
    /// <summary>
    /// "Ack Latency" becomes "LOFT-ACK-LATENCY"; a blank kind gives "LOFT-STRUCTURAL".
    /// </summary>
    private string NormalizeRule(string? kind)=>string.IsNullOrWhiteSpace(kind)?"LOFT-STRUCTURAL":$"LOFT-{kind.Trim().ToUpperInvariant().Replace(' ','-')}";
    private string? NormalizeKind(string? kind)=>string.IsNullOrWhiteSpace(kind)?null:kind.Trim().ToLowerInvariant().Replace(' ','-');
    /// <summary>
    /// "/in/Lab Feed.hl7" becomes "lab-feed"; a blank path becomes "unassigned-interface".
    /// </summary>
    private string InferInterfaceId(string? path)=>string.IsNullOrWhiteSpace(path)?"unassigned-interface":Path.GetFileNameWithoutExtension(path).Replace(' ','-').ToLowerInvariant();
    /// <summary>
    /// Any id containing "lab" in any case maps to one fixed display name. Other ids just have
    /// dashes turned into spaces.
    /// </summary>
    private string HumanizeInterface(string interfaceId)=>interfaceId.Contains("lab",StringComparison.OrdinalIgnoreCase)?"Lab Results to OpenELIS":interfaceId.Replace('-',' ');
    /// <summary>
    /// Only the fixed lab display name produces a facility, and only when MSH has no sending
    /// facility.
    /// </summary>
    private string? InferFacility(string interfaceName)=>interfaceName.Contains("Lab Results",StringComparison.OrdinalIgnoreCase)?"Example Health - Main Campus":null;
    /// <summary>
    /// A channel is set only for ORU message types and reuses the interface name.
    /// </summary>
    private string? InferChannel(LoftAlert alert,string interfaceName)=>alert.MessageType?.Contains("ORU",StringComparison.OrdinalIgnoreCase)==true?interfaceName:null;
    private string InferTransport(string path)=>path.StartsWith("mllp",StringComparison.OrdinalIgnoreCase)?"MLLP":"File watch";
    /// <summary>
    /// Reached only when the raw message does not start with "MSH". A leading '{' means FHIR, and
    /// an X12 message type means X12.
    /// </summary>
    private string InferStandard(string? messageType,string? raw)=>raw?.TrimStart().StartsWith('{')==true?"FHIR":messageType?.Contains("X12",StringComparison.OrdinalIgnoreCase)==true?"X12":"Unknown";
    /// <summary>
    /// "MSH" must be at the very start, while '{' and '&lt;' are checked after trimming leading
    /// whitespace. No raw message gives "text".
    /// </summary>
    private string? InferEvidenceFormat(string? raw)=>raw?.StartsWith("MSH",StringComparison.Ordinal)==true?"hl7-v2":raw?.TrimStart().StartsWith('{')==true?"json":raw?.TrimStart().StartsWith('<')==true?"xml":"text";
    /// <summary>
    /// Synthetic markers are checked before de-identified ones, so text containing both is
    /// Synthetic. A null raw message adds nothing to the searched text.
    /// </summary>
    private AlertDataClassification ClassifyData(string? raw,string path)
    { var value=path+" "+raw; if(value.Contains("MOCKNET",StringComparison.OrdinalIgnoreCase)||value.Contains("SYNTHETIC",StringComparison.OrdinalIgnoreCase)||value.Contains("DEMO",StringComparison.OrdinalIgnoreCase)) return AlertDataClassification.Synthetic; if(value.Contains("DEIDENTIFIED",StringComparison.OrdinalIgnoreCase)||value.Contains("DE-IDENTIFIED",StringComparison.OrdinalIgnoreCase)) return AlertDataClassification.Deidentified; return AlertDataClassification.Unknown; }
    /// <summary>
    /// The evidence format takes priority over the location; a dotted location with HL7 text, such
    /// as "OBX.5", gives "hl7-field".
    /// </summary>
    private string LocatorKind(string location,string? raw)=>raw?.TrimStart().StartsWith('{')==true?"json-pointer":raw?.TrimStart().StartsWith('<')==true?"xpath":location.Contains('.')?"hl7-field":"text-range";
    /// <summary>
    /// Substrings are tested in order and the first one found wins. "OBX[2].6" gives "Units",
    /// "OBX.14" gives "Observation timestamp", and anything else is returned unchanged.
    /// </summary>
    private string HumanizeLocation(string location)=>location.Contains(".6",StringComparison.Ordinal)?"Units":location.Contains(".5",StringComparison.Ordinal)?"Observation value":location.Contains(".14",StringComparison.Ordinal)?"Observation timestamp":location;
    private bool IsDriftRule(string ruleId)=>ruleId.Contains("DRIFT",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first detail line is searched, and only the first match is used.
    /// </summary>
    private string? ParseLocation(string? detail)=>detail is null?null:LocationRegex().Match(detail) is {Success:true} m?m.Groups[1].Value:null;
    private string? ParseRuleId(string? detail)=>detail is null?null:RuleRegex().Match(detail) is {Success:true} m?m.Groups[1].Value:null;
    /// <summary>
    /// A 120-character message becomes its first 93 characters plus "...", 96 in total; 96 or fewer
    /// is kept as is.
    /// </summary>
    private string TrimTitle(string value)=>value.Length>96?value[..93]+"...":value;
    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes.
    /// </summary>
    private string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Uses the first 16 of the 32 SHA-256 bytes as the Guid's bytes, so equal input gives an equal
    /// Guid.
    /// </summary>
    private Guid DeterministicGuid(string value)=>new(SHA256.HashData(Encoding.UTF8.GetBytes(value))[..16]);
    /// <summary>
    /// Matches references like "PID.3", "OBX[2].6" or "OBX.5.1" in any case; the bracketed
    /// repetition and the component number are optional.
    /// </summary>
    [GeneratedRegex(@"\b((?:MSH|PID|PV1|ORC|OBR|OBX|NTE)(?:\[\d+\])?\.\d+(?:\.\d+)?)\b",RegexOptions.IgnoreCase)] private partial Regex LocationRegex();
    /// <summary>
    /// Matches ids such as "SEM-UNIT-01" or "TRANSPORT-ACK" in any case.
    /// </summary>
    [GeneratedRegex(@"\b((?:SEM|LOFT|HL7|TRANSPORT)-[A-Z0-9-]+)\b",RegexOptions.IgnoreCase)] private partial Regex RuleRegex();
}
