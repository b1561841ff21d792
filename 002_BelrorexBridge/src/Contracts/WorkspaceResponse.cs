/*
 * Output record built from a Workspace by From, which copies its seven fields; both id lists
 * default to empty when the record is constructed directly.
 */
using Belrorex.Loft.Enterprise;

namespace Belrorex.Bridge.Contracts;

public record WorkspaceResponse
{
    public Guid                       Id           { get; init; }
    public Guid                       OrgId        { get; init; }
    public string                     Name         { get; init; } = "";
    public string?                    Description  { get; init; }
    /// <summary>
    /// The empty-list defaults only apply when a caller builds the record itself; From always
    /// overwrites them.
    /// </summary>
    public IReadOnlyList<Guid>        MemberIds    { get; init; } = [];
    public IReadOnlyList<Guid>        InterfaceIds { get; init; } = [];
    public DateTime                   CreatedAt    { get; init; }

    /// <summary>
    /// The member and interface id lists are assigned as the Workspace returns them, with no
    /// filtering or sorting.
    /// </summary>
    public static WorkspaceResponse From(Workspace w) => new()
    {
        Id           = w.Id,
        OrgId        = w.OrgId,
        Name         = w.Name,
        Description  = w.Description,
        MemberIds    = w.MemberIds,
        InterfaceIds = w.InterfaceIds,
        CreatedAt    = w.CreatedAt,
    };
}
