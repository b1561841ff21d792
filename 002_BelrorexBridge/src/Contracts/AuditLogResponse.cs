using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// An audit trail entry as GET /loft/audit returns it.
/// </summary>
public record AuditLogResponse
{
    public Guid                        Id           { get; init; }
    public Guid                        UserId       { get; init; }
    public string?                     ActorDisplayName { get; init; }
    public string                      Action       { get; init; } = "";
    public string?                     ActionType   { get; init; }
    public string?                     ResourceType { get; init; }
    public string?                     ResourceId   { get; init; }
    public Dictionary<string, object>? Details      { get; init; }
    public string?                     IpAddress    { get; init; }
    public string                      Severity     { get; init; } = "info";
    public DateTime                    CreatedAt    { get; init; }

    public static AuditLogResponse From(AuditLogEntry e) => new()
    {
        Id               = e.Id,
        UserId           = e.UserId,
        ActorDisplayName = e.ActorDisplayName,
        Action           = e.Action,
        ActionType       = e.ActionType,
        ResourceType     = e.ResourceType,
        ResourceId       = e.ResourceId,
        Details          = e.Details,
        IpAddress        = e.IpAddress,
        Severity         = e.Severity,
        CreatedAt        = e.CreatedAt,
    };
}
