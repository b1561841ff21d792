using Belrorex.Core.Application.Interfaces.Comparison;
using Belrorex.Core.Domain.Comparison.Entities;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Comparison;

/// <summary>
/// Compares two HL7 v2 messages: segments are paired by name and occurrence (the second OBX with
/// the second OBX), then compared field by field.
/// </summary>
public sealed class MessageDiffService : IMessageDiffService
{
    private static readonly HashSet<string> Hl7v2Names = new(StringComparer.OrdinalIgnoreCase) { "hl7", "hl7v2", "hl7-v2", "v2" };

    private readonly HL7ReferenceData _data = HL7ReferenceData.Shared;

    public Task<Result<MessageDiff>> CompareMessagesAsync(string left, string right, DiffContext context)
    {
        var unsupported = context.Standards.FirstOrDefault(s => !Hl7v2Names.Contains(s.Trim()));
        if (unsupported is not null)
            return Failure("UNSUPPORTED_STANDARD", $"Standard '{unsupported}' cannot be compared here; only HL7 v2 ('hl7') can.");
        if (!HL7v2Message.TryParse(left, out var leftMessage, out var leftError))
            return Failure("INVALID_MESSAGE", $"Left message: {leftError}");
        if (!HL7v2Message.TryParse(right, out var rightMessage, out var rightError))
            return Failure("INVALID_MESSAGE", $"Right message: {rightError}");

        var ignoredSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ignoredFields = new HashSet<(string, int)>();
        foreach (var entry in context.IgnoredFields)
        {
            if (HL7FieldPath.TryParse(entry, out var path)) ignoredFields.Add((path.Segment, path.Field));
            else if (!string.IsNullOrWhiteSpace(entry)) ignoredSegments.Add(entry.Trim());
        }

        var differences = new List<FieldDifference>();
        var names = leftMessage!.Segments.Select(s => s.Name)
            .Concat(rightMessage!.Segments.Select(s => s.Name))
            .Distinct(StringComparer.Ordinal)
            .Where(n => !ignoredSegments.Contains(n));
        foreach (var name in names)
        {
            var lefts = leftMessage.GetSegments(name).ToList();
            var rights = rightMessage.GetSegments(name).ToList();
            for (var i = 0; i < Math.Max(lefts.Count, rights.Count); i++)
            {
                var label = i == 0 ? name : $"{name}[{i + 1}]";
                var l = i < lefts.Count ? lefts[i] : null;
                var r = i < rights.Count ? rights[i] : null;
                if (l is null || r is null)
                {
                    differences.Add(new FieldDifference
                    {
                        Location = label,
                        Segment = name,
                        ChangeType = l is null ? DifferenceType.Added : DifferenceType.Removed,
                        LeftValue = l?.ToString(leftMessage.FieldSeparator),
                        RightValue = r?.ToString(rightMessage.FieldSeparator),
                    });
                    continue;
                }

                var definition = _data.FindSegment(name);
                for (var field = 1; field <= Math.Max(l.FieldCount, r.FieldCount); field++)
                {
                    if (ignoredFields.Contains((name, field))) continue;
                    var lv = l.GetField(field);
                    var rv = r.GetField(field);
                    if (string.Equals(lv, rv, StringComparison.Ordinal)) continue;
                    differences.Add(new FieldDifference
                    {
                        Location = $"{label}.{field}",
                        Segment = name,
                        Field = field,
                        FieldName = definition?.Fields.FirstOrDefault(f => f.Position == field)?.Name,
                        ChangeType = lv.Length == 0 ? DifferenceType.Added : rv.Length == 0 ? DifferenceType.Removed : DifferenceType.Changed,
                        LeftValue = lv.Length == 0 ? null : lv,
                        RightValue = rv.Length == 0 ? null : rv,
                    });
                }
            }
        }

        return Task.FromResult(Result<MessageDiff>.Success(new MessageDiff
        {
            LeftSource = context.LeftSource,
            RightSource = context.RightSource,
            Differences = differences,
        }));
    }

    private static Task<Result<MessageDiff>> Failure(string code, string message) =>
        Task.FromResult(Result<MessageDiff>.Failure(Error.Create(code, message)));
}
