/*
 * Turns message, alert and metrics query objects into PostgreSQL SELECT text with named @
 * placeholders. The message and alert builders start from a WHERE on one required key, then add an
 * AND clause and a matching NpgsqlParameter for each filter that is set. They finish with
 * newest-first ordering and LIMIT/OFFSET paging, and return the SQL together with its parameter
 * list. The metrics builder returns only SQL, so its caller binds the values.
 */
using Npgsql;

namespace Belrorex.Loft.Data;

/// <summary>
/// Builds PostgreSQL-specific queries using named @ parameters.
/// </summary>
internal static class PostgresLoftQueryBuilder
{
    public static (string Sql, IReadOnlyList<NpgsqlParameter> Parameters) BuildMessagesQuery(MessageQuery query)
    {
        var sql = "SELECT id, interface_id, file_path, message_type, validation_status,\r\n" +
                  "       error_count, warning_count, processing_time_ms, received_at\r\n" +
                  "FROM messages\r\n" +
                  "WHERE interface_id = @interfaceId";

        var parameters = new List<NpgsqlParameter>
        {
            new("interfaceId", query.InterfaceId)
        };

        if (query.MessageType is not null)
        {
            sql += " AND message_type = @messageType";
            parameters.Add(new NpgsqlParameter("messageType", query.MessageType));
        }

        if (query.ValidationStatus is not null)
        {
            sql += " AND validation_status = @validationStatus";
            parameters.Add(new NpgsqlParameter("validationStatus", query.ValidationStatus));
        }

        if (query.From.HasValue)
        {
            sql += " AND received_at >= @from";
            parameters.Add(new NpgsqlParameter("from", query.From.Value));
        }

        if (query.To.HasValue)
        {
            sql += " AND received_at <= @to";
            parameters.Add(new NpgsqlParameter("to", query.To.Value));
        }

        // This must be appended after every filter, because an AND placed after ORDER BY or LIMIT
        // would be invalid SQL. Both date bounds above are inclusive.
        sql += " ORDER BY received_at DESC LIMIT @limit OFFSET @offset";
        parameters.Add(new NpgsqlParameter("limit", query.Limit));
        parameters.Add(new NpgsqlParameter("offset", query.Offset));

        return (sql, parameters);
    }

    /// <summary>
    /// Alerts are always scoped by org_id, and interface_id is only an optional filter here. A null
    /// Acknowledged skips that filter, so both acknowledged and unacknowledged alerts come back.
    /// </summary>
    public static (string Sql, IReadOnlyList<NpgsqlParameter> Parameters) BuildAlertsQuery(AlertQuery query)
    {
        var sql = "SELECT id, interface_id, org_id, severity, alert_type, summary, details,\r\n" +
                  "       acknowledged, acknowledged_by, acknowledged_at, created_at\r\n" +
                  "FROM alerts\r\n" +
                  "WHERE org_id = @orgId";

        var parameters = new List<NpgsqlParameter>
        {
            new("orgId", query.OrgId)
        };

        if (query.InterfaceId.HasValue)
        {
            sql += " AND interface_id = @interfaceId";
            parameters.Add(new NpgsqlParameter("interfaceId", query.InterfaceId.Value));
        }

        if (query.Severity is not null)
        {
            sql += " AND severity = @severity";
            parameters.Add(new NpgsqlParameter("severity", query.Severity));
        }

        if (query.AlertType is not null)
        {
            sql += " AND alert_type = @alertType";
            parameters.Add(new NpgsqlParameter("alertType", query.AlertType));
        }

        if (query.Acknowledged.HasValue)
        {
            sql += " AND acknowledged = @acknowledged";
            parameters.Add(new NpgsqlParameter("acknowledged", query.Acknowledged.Value));
        }

        if (query.From.HasValue)
        {
            sql += " AND created_at >= @from";
            parameters.Add(new NpgsqlParameter("from", query.From.Value));
        }

        if (query.To.HasValue)
        {
            sql += " AND created_at <= @to";
            parameters.Add(new NpgsqlParameter("to", query.To.Value));
        }

        sql += " ORDER BY created_at DESC LIMIT @limit OFFSET @offset";
        parameters.Add(new NpgsqlParameter("limit", query.Limit));
        parameters.Add(new NpgsqlParameter("offset", query.Offset));

        return (sql, parameters);
    }

    public static string BuildMetricsQuery(MetricsQuery query)
    {
        // Any granularity other than exactly "1h", including null, falls back to the minute table.
        // The table and column text come only from these literals, never from the query's own
        // value.
        var table = query.Granularity == "1h" ? "metrics_1h" : "metrics_1m";

        // Hourly metrics project a literal 0 for messages_warned.
        var warnedCol = query.Granularity == "1h" ? "0 AS messages_warned" : "messages_warned";

        // The caller must bind the three placeholders under the names interfaceId, from and to.
        // Both bucket bounds are inclusive.
        return $"SELECT interface_id, bucket, messages_total, messages_passed,\r\n" +
               $"       messages_failed, {warnedCol}, avg_processing_ms\r\n" +
               $"FROM {table}\r\n" +
               $"WHERE interface_id = @interfaceId\r\n" +
               $"  AND bucket >= @from\r\n" +
               $"  AND bucket <= @to\r\n" +
               $"ORDER BY bucket";
    }
}
