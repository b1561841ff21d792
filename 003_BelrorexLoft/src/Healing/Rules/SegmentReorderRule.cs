/*
 * Healing rule that reorders a message's segments by type so they follow a configured list of
 * segment names. Segments are grouped by the text before their first pipe, and each group keeps
 * its original order. Groups are emitted in list order, and types not in the list follow after all
 * the listed ones.
 */
using System.Text.Json;
using Belrorex.Core;

namespace Belrorex.Loft.Healing.Rules;

public sealed class SegmentReorderRule : IHealingRule
{
    private readonly List<string> _expectedOrder;

    public string RuleType => "SegmentReorder";

    public SegmentReorderRule(string definitionJson)
    {
        var doc = JsonDocument.Parse(definitionJson);
        _expectedOrder = new List<string>();
        foreach (var el in doc.RootElement.GetProperty("expectedOrder").EnumerateArray())
        {
            _expectedOrder.Add(el.GetString()!);
        }
    }

    public SegmentReorderRule(IEnumerable<string> expectedOrder)
    {
        _expectedOrder = new List<string>(expectedOrder);
    }

    public Result<string> Apply(string messageContent)
    {
        var segments = HL7MessageManipulator.SplitSegments(messageContent);

        // Group segments by type
        var segmentsByType = new Dictionary<string, List<string>>();
        foreach (var segment in segments)
        {
            var pipeIndex = segment.IndexOf('|');
            // A segment with no pipe, or one that starts with a pipe, is typed by its first three
            // characters instead.
            var segType = pipeIndex > 0 ? segment[..pipeIndex] : segment[..Math.Min(3, segment.Length)];

            if (!segmentsByType.ContainsKey(segType))
                segmentsByType[segType] = new List<string>();

            segmentsByType[segType].Add(segment);
        }

        // Reorder according to expected order
        var reordered = new List<string>();
        foreach (var segType in _expectedOrder)
        {
            if (segmentsByType.TryGetValue(segType, out var segs))
            {
                reordered.AddRange(segs);
                // Removing the group means a name repeated in the expected order adds nothing the
                // second time. It also leaves only the unlisted types for the loop below.
                segmentsByType.Remove(segType);
            }
        }

        // Append any remaining segments not in the expected order
        foreach (var remaining in segmentsByType.Values)
        {
            reordered.AddRange(remaining);
        }

        return Result<string>.Success(HL7MessageManipulator.JoinSegments(reordered.ToArray()));
    }

    public string ToDefinitionJson() => JsonSerializer.Serialize(new { expectedOrder = _expectedOrder });
}
