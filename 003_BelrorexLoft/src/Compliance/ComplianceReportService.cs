using System.Globalization;
using System.Text.Json;
using Belrorex.Core;
using Belrorex.Loft.Analytics;
using Belrorex.Loft.Analytics.Reports;
using Belrorex.Loft.Compliance.Configuration;
using Belrorex.Loft.Compliance.Models;
using Belrorex.Loft.Data;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Generates compliance reports from the HL7 traffic of a period and keeps them as files.
///
/// The raw messages come from the Loft repository's message records: the processor records each
/// message under the empty interface id with its source label as file path, and for file-based
/// sources that path is the message file itself, which is read and handed to the extractor.
/// Records whose label names no readable file (network sources) carry no raw content and are
/// skipped.
///
/// A period is one calendar month (<c>2025-03</c>) or an inclusive day range
/// (<c>2025-03-01/2025-03-31</c>), in UTC. Each report holds the requested types (the configured
/// ones when none are given) in one document and is rendered in every available format at once;
/// the files and a summary are kept under <see cref="ComplianceConfiguration.OutputDirectory"/>
/// (by default ~/.belrorex/loft/compliance), one folder per report.
/// </summary>
public sealed class ComplianceReportService : IComplianceReportService
{
    private const int PageSize = 500;
    private const string SummaryFile = "summary.json";
    private const string NotFoundCode = "NOT_FOUND";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IComplianceReportEngine _engine;
    private readonly IComplianceDataExtractor _extractor;
    private readonly IReadOnlyList<IReportRenderer> _renderers;
    private readonly ILoftRepository? _repository;
    private readonly ComplianceConfiguration _config;
    private readonly string _outputDirectory;

    public ComplianceReportService(
        IComplianceReportEngine engine,
        IComplianceDataExtractor extractor,
        IEnumerable<IReportRenderer> renderers,
        ILoftRepository? repository,
        ComplianceConfiguration config)
    {
        _engine = engine;
        _extractor = extractor;
        _renderers = renderers.ToList();
        _repository = repository;
        _config = config;
        _outputDirectory = config.OutputDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "compliance");
    }

    public async Task<IReadOnlyList<ComplianceReportSummaryDto>> ListReportsAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_outputDirectory)) return [];
        var summaries = new List<ComplianceReportSummaryDto>();
        foreach (var directory in Directory.EnumerateDirectories(_outputDirectory))
        {
            var summary = await ReadSummaryAsync(directory, ct);
            if (summary is not null) summaries.Add(summary);
        }
        return summaries.OrderByDescending(s => s.GeneratedAt).ToList();
    }

    public async Task<Result<string>> GenerateReportAsync(ComplianceReportRequest request, CancellationToken ct = default)
    {
        if (!TryParsePeriod(request.Period, out var periodStart, out var periodEnd))
            return Result<string>.Failure(Error.Validation(
                $"Period '{request.Period}' is not a month (yyyy-MM) or a day range (yyyy-MM-dd/yyyy-MM-dd)."));

        var reportTypes = request.ReportTypes.Count > 0 ? request.ReportTypes : _config.ReportTypes;
        if (reportTypes.Count == 0)
            return Result<string>.Failure(Error.Validation("No report types requested or configured."));

        var events = await ExtractEventsAsync(periodStart, periodEnd, ct);
        var content = Combine(request.Period, reportTypes, events, periodStart, periodEnd);

        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..23];
        var directory = Path.Combine(_outputDirectory, id);
        Directory.CreateDirectory(directory);

        foreach (var renderer in _renderers.GroupBy(r => r.Format).Select(g => g.First()))
        {
            var rendered = await renderer.RenderAsync(content, ct);
            if (rendered.IsFailure)
            {
                Directory.Delete(directory, recursive: true);
                return Result<string>.Failure(rendered.Error);
            }
            await File.WriteAllBytesAsync(Path.Combine(directory, "report" + renderer.FileExtension), rendered.Value, ct);
        }

        var summary = new ComplianceReportSummaryDto
        {
            Id = id,
            Period = request.Period,
            ReportTypes = reportTypes.ToList(),
            GeneratedAt = DateTime.UtcNow,
            Status = "completed"
        };
        await File.WriteAllTextAsync(Path.Combine(directory, SummaryFile), JsonSerializer.Serialize(summary, Json), ct);
        return Result<string>.Success(id);
    }

    public async Task<Result<ComplianceReportDownload>> GetReportAsync(string reportId, string format, CancellationToken ct = default)
    {
        // Only the service's own folder names are accepted, so an id cannot point outside the store.
        if (string.IsNullOrWhiteSpace(reportId) || reportId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || reportId.Contains(".."))
            return Result<ComplianceReportDownload>.Failure(Error.Create(NotFoundCode, $"Compliance report '{reportId}' not found."));

        if (!Enum.TryParse<ReportFormat>(format, ignoreCase: true, out var reportFormat))
            return Result<ComplianceReportDownload>.Failure(Error.Validation($"Unknown report format '{format}'."));

        var renderer = _renderers.FirstOrDefault(r => r.Format == reportFormat);
        var directory = Path.Combine(_outputDirectory, reportId);
        var summary = await ReadSummaryAsync(directory, ct);
        if (summary is null)
            return Result<ComplianceReportDownload>.Failure(Error.Create(NotFoundCode, $"Compliance report '{reportId}' not found."));

        var file = renderer is null ? null : Path.Combine(directory, "report" + renderer.FileExtension);
        if (file is null || !File.Exists(file))
            return Result<ComplianceReportDownload>.Failure(Error.Create(NotFoundCode, $"Compliance report '{reportId}' has no {format} rendering."));

        return Result<ComplianceReportDownload>.Success(new ComplianceReportDownload
        {
            ReportId = reportId,
            Format = reportFormat.ToString().ToLowerInvariant(),
            ContentType = renderer!.MimeType,
            Data = await File.ReadAllBytesAsync(file, ct),
            FileName = $"compliance-{summary.Period.Replace('/', '_')}-{reportId}{renderer.FileExtension}"
        });
    }

    public async Task<Result<ComplianceReportDownload>> GetLatestReportAsync(string format, CancellationToken ct = default)
    {
        var latest = (await ListReportsAsync(ct)).FirstOrDefault();
        return latest is null
            ? Result<ComplianceReportDownload>.Failure(Error.Create(NotFoundCode, "No compliance report has been generated yet."))
            : await GetReportAsync(latest.Id, format, ct);
    }

    /// <summary>
    /// One document for all requested types: the disclaimer once, then each type's sections under
    /// its own report title.
    /// </summary>
    private ReportContent Combine(string period, IReadOnlyList<string> reportTypes, IReadOnlyList<ComplianceEvent> events,
        DateTimeOffset periodStart, DateTimeOffset periodEnd)
    {
        var parts = reportTypes.Select(type => _engine.BuildReportContent(type, events, periodStart, periodEnd)).ToList();
        if (parts.Count == 1) return parts[0];

        var sections = new List<ReportSection>();
        foreach (var part in parts)
        {
            foreach (var section in part.Sections)
            {
                if (section.Title == "Disclaimer")
                {
                    if (sections.Count == 0) sections.Add(section);
                    continue;
                }
                sections.Add(section with { Title = $"{part.Title}: {section.Title}" });
            }
        }

        return new ReportContent
        {
            Title = $"Compliance Report {period}",
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            GeneratedAt = DateTimeOffset.UtcNow,
            Sections = sections
        };
    }

    /// <summary>
    /// Pages through the period's message records and extracts compliance events from each raw
    /// message still on disk; each file is read once.
    /// </summary>
    private async Task<IReadOnlyList<ComplianceEvent>> ExtractEventsAsync(DateTimeOffset periodStart, DateTimeOffset periodEnd, CancellationToken ct)
    {
        var events = new List<ComplianceEvent>();
        if (_repository is null) return events;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var offset = 0; ; offset += PageSize)
        {
            var page = await _repository.GetMessagesAsync(new MessageQuery
            {
                InterfaceId = Guid.Empty,
                From = periodStart.UtcDateTime,
                To = periodEnd.UtcDateTime,
                Limit = PageSize,
                Offset = offset
            }, ct);
            if (page.IsFailure) break;

            foreach (var record in page.Value)
            {
                if (!seen.Add(record.FilePath) || !File.Exists(record.FilePath)) continue;
                string raw;
                try
                {
                    raw = await File.ReadAllTextAsync(record.FilePath, ct);
                }
                catch (IOException)
                {
                    continue;
                }
                events.AddRange(_extractor.Extract(raw));
            }

            if (page.Value.Count < PageSize) break;
        }

        return events;
    }

    /// <summary>Month "yyyy-MM", or "yyyy-MM-dd/yyyy-MM-dd" with both days included.</summary>
    internal static bool TryParsePeriod(string period, out DateTimeOffset start, out DateTimeOffset end)
    {
        start = end = default;
        var value = period?.Trim() ?? "";
        const DateTimeStyles Utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;

        if (DateTime.TryParseExact(value, "yyyy-MM", CultureInfo.InvariantCulture, Utc, out var month))
        {
            start = new DateTimeOffset(month, TimeSpan.Zero);
            end = start.AddMonths(1);
            return true;
        }

        var parts = value.Split('/');
        if (parts.Length == 2
            && DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, Utc, out var first)
            && DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, Utc, out var last)
            && last >= first)
        {
            start = new DateTimeOffset(first, TimeSpan.Zero);
            end = new DateTimeOffset(last, TimeSpan.Zero).AddDays(1);
            return true;
        }

        return false;
    }

    private static async Task<ComplianceReportSummaryDto?> ReadSummaryAsync(string directory, CancellationToken ct)
    {
        var path = Path.Combine(directory, SummaryFile);
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<ComplianceReportSummaryDto>(await File.ReadAllTextAsync(path, ct), Json);
    }
}
