/*
 * Builds PostgreSQL SELECT statements for the audit log and SLA breach tables by starting from a
 * fixed filter and appending a fixed clause for each optional criterion that is present. Caller
 * values are never spliced into the text; each is bound through a named NpgsqlParameter matching
 * its placeholder.
 */
using Npgsql;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Builds parameterized SQL queries for enterprise features.
/// </summary>
internal static class PostgresEnterpriseQueryBuilder
{
    public static (string CommandText, IReadOnlyList<NpgsqlParameter> Parameters) BuildAuditLogQuery(AuditLogQuery query)
    {
        var cmdText = "SELECT id, org_id, user_id, action, resource_type, resource_id, details, ip_address, user_agent, created_at FROM audit_log WHERE org_id = @orgId";
        // org_id is always filtered, so results never span organisations.
        var parameters = new List<NpgsqlParameter> { new("orgId", query.OrgId) };

        if (query.UserId.HasValue)
        {
            cmdText += " AND user_id = @userId";
            parameters.Add(new NpgsqlParameter("userId", query.UserId.Value));
        }
        // Only null skips this filter; an empty string still adds action = @action and matches
        // rows whose action is empty.
        if (query.Action is not null)
        {
            cmdText += " AND action = @action";
            parameters.Add(new NpgsqlParameter("action", query.Action));
        }
        if (query.ResourceType is not null)
        {
            cmdText += " AND resource_type = @resourceType";
            parameters.Add(new NpgsqlParameter("resourceType", query.ResourceType));
        }
        // Both date bounds are inclusive. With UserId and From set, the text reads WHERE org_id =
        // @orgId AND user_id = @userId AND created_at >= @from ORDER BY ..., bound by five
        // parameters.
        if (query.From.HasValue)
        {
            cmdText += " AND created_at >= @from";
            parameters.Add(new NpgsqlParameter("from", query.From.Value));
        }
        if (query.To.HasValue)
        {
            cmdText += " AND created_at <= @to";
            parameters.Add(new NpgsqlParameter("to", query.To.Value));
        }

        // Newest entries come first; Limit and Offset are bound as given, with no range check
        // here.
        cmdText += " ORDER BY created_at DESC LIMIT @limit OFFSET @offset";
        parameters.Add(new NpgsqlParameter("limit", query.Limit));
        parameters.Add(new NpgsqlParameter("offset", query.Offset));

        return (cmdText, parameters);
    }

    public static (string CommandText, IReadOnlyList<NpgsqlParameter> Parameters) BuildSlaBreachesQuery(Guid interfaceId, DateTime? from, DateTime? to)
    {
        var cmdText = "SELECT id, sla_id, interface_id, org_id, breach_type, threshold, actual_value, bucket, details, created_at FROM sla_breaches WHERE interface_id = @interfaceId";
        var parameters = new List<NpgsqlParameter> { new("interfaceId", interfaceId) };

        if (from.HasValue)
        {
            cmdText += " AND created_at >= @from";
            parameters.Add(new NpgsqlParameter("from", from.Value));
        }
        if (to.HasValue)
        {
            cmdText += " AND created_at <= @to";
            parameters.Add(new NpgsqlParameter("to", to.Value));
        }

        // No LIMIT is applied, so every matching breach for the interface is returned.
        cmdText += " ORDER BY created_at DESC";

        return (cmdText, parameters);
    }
}
