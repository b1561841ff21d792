/*
 * Writes audit entries through the enterprise repository and reads them back, either as query
 * results or as an export string. LogAsync turns a failed repository result into an exception,
 * logs it and rethrows it. ExportAsync queries one organisation's entries within an optional date
 * range, then renders them as CSV when the format is "csv" in any letter case, and as indented
 * JSON otherwise.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Enterprise;

/// <summary>Audit log service — appends events and queries/exports the log.</summary>
public sealed class AuditService : IAuditService
{
    private readonly IEnterpriseRepository _repo;
    private readonly ILogger<AuditService> _logger;

    public AuditService(IEnterpriseRepository repo, ILogger<AuditService> logger)
    {
        _repo = repo;
        _logger = logger;
    }

    public async Task LogAsync(AuditLogEntry entry, CancellationToken ct = default)
    {
        // Audit failures are logged and rethrown, so a failed insert reaches the caller.
        try
        {
            var result = await _repo.InsertAuditLogAsync(entry, ct);
            // The exception thrown here is caught by the catch below, so a failed result and an
            // exception from the repository are both logged and rethrown.
            if (!result.IsSuccess)
                throw new InvalidOperationException(result.Error?.Message ?? "Audit log insert failed.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to persist audit log entry for action {Action} by user {UserId}",
                entry.Action, entry.UserId);
            throw;
        }
    }

    public async Task<Belrorex.Core.Result<IReadOnlyList<AuditLogEntry>>> QueryAsync(
        AuditLogQuery query, CancellationToken ct = default)
        => await _repo.QueryAuditLogAsync(query, ct);

    public async Task<Belrorex.Core.Result<string>> ExportAsync(
        Guid orgId, string format, DateTime? from, DateTime? to,
        CancellationToken ct = default)
    {
        // The query asks for at most 10,000 entries.
        var query = new AuditLogQuery { OrgId = orgId, From = from, To = to, Limit = 10_000 };
        var queryResult = await _repo.QueryAuditLogAsync(query, ct);
        if (!queryResult.IsSuccess)
            return Belrorex.Core.Result<string>.Failure(queryResult.Error!.Message);
        var entries = queryResult.Value!;

        if (string.Equals(format, "csv", StringComparison.OrdinalIgnoreCase))
            return Belrorex.Core.Result<string>.Success(BuildCsv(entries));

        // Any other format string, including null or empty, falls through to JSON.
        return Belrorex.Core.Result<string>.Success(
            JsonSerializer.Serialize(entries, IndentedOptions));
    }
    /// <summary>
    /// A single static options instance is shared by every export.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new()
    {
        WriteIndented = true
    };

    private static string BuildCsv(IReadOnlyList<AuditLogEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Id,OrgId,UserId,Action,ResourceType,ResourceId,IpAddress,UserAgent,CreatedAt");
        foreach (var e in entries)
        {
            // Id, OrgId, UserId and CreatedAt are not escaped, and CreatedAt uses the round-trip
            // "O" format.
            sb.AppendLine(string.Join(',',
                e.Id,
                e.OrgId,
                e.UserId,
                CsvEscape(e.Action),
                CsvEscape(e.ResourceType),
                CsvEscape(e.ResourceId),
                CsvEscape(e.IpAddress),
                CsvEscape(e.UserAgent),
                e.CreatedAt.ToString("O")));
        }
        return sb.ToString();
    }

    private static string CsvEscape(string? value)
    {
        if (value is null) return string.Empty;
        // A value containing a comma, double quote or newline is wrapped in quotes with inner
        // quotes doubled, so a"b becomes "a""b".
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
