namespace Belrorex.Loft.Alerts.Investigation;

using System.Text.Json;

/// <summary>
/// Locatorから stored content 上の UTF-16 spans を求める。
/// 解決不能な所見は保全データにある値そのものを探す（それでも無ければどこにも出さない）。
/// </summary>
public sealed partial class AlertEvidenceHighlighter
{
    public IReadOnlyList<AlertEvidenceHighlight> Highlight(string content, string format, IReadOnlyList<AlertFindingRecord> findings)
    {
        if (string.IsNullOrEmpty(content) || findings.Count == 0)
        {
            return [];
        }

        var result = new List<AlertEvidenceHighlight>();
        var taken = new HashSet<(int Start, int Length)>();

        foreach (var finding in findings)
        {
            var span = Resolve(content, format, finding);
            if (span is not var (start, length) || start < 0 || length <= 0 || start + length > content.Length)
            {
                continue;
            }

            // 塗り潰し済み（[REDACTED]）の値をハイライトしてはならない
            var text = content.Substring(start, length);
            if (text.Contains("[REDACTED]", StringComparison.Ordinal) || !taken.Add((start, length)))
            {
                continue;
            }

            result.Add(new AlertEvidenceHighlight
            {
                Path = finding.Locator.Path,
                Label = finding.Locator.DisplayLabel ?? finding.Locator.Path,
                Start = start,
                Length = length,
                Value = text,
            });
        }

        result.Sort((left, right) => left.Start.CompareTo(right.Start));
        return result;
    }

    private (int Start, int Length)? Resolve(string content, string format, AlertFindingRecord finding)
    {
        // stored Locatorの kind が最優先。未知なら detected format で解釈する
        var resolved = finding.Locator.Kind switch
        {
            "hl7-field" => ResolveHl7(content, finding.Locator.Path),
            "json-pointer" => ResolveJson(content, finding.Locator.Path),
            "xpath" => ResolveXml(content, finding.Locator.Path),
            "x12-element" => ResolveX12(content, finding.Locator.Path),
            _ => format switch
            {
                "hl7-v2" => ResolveHl7(content, finding.Locator.Path),
                "json" => ResolveJson(content, finding.Locator.Path),
                "xml" => ResolveXml(content, finding.Locator.Path),
                "x12" => ResolveX12(content, finding.Locator.Path),
                _ => null,
            },
        };

        return resolved ?? ResolveLiteral(content, finding.Observed);
    }

    /// <summary>HL7: MSH.9.1 / PID[2].3.1 / OBX[5].5 をsegment rowの区切り文字から求める。</summary>
    private (int Start, int Length)? ResolveHl7(string content, string path)
    {
        var match = Hl7PathRegex().Match(path);
        if (!match.Success)
        {
            return null;
        }

        var segmentName = match.Groups[1].Value.ToUpperInvariant();
        var occurrence = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1;
        // MSH.1は区切り文字自体なので、MSHでは1つずらして数える
        var fieldIndex = int.Parse(match.Groups[3].Value);
        var component = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : (int?)null;

        var (lineStart, line) = FindLine(content, segmentName, occurrence);
        if (line is null)
        {
            return null;
        }

        var elementIndex = segmentName == "MSH" ? fieldIndex - 1 : fieldIndex;
        if (elementIndex <= 0)
        {
            return null;
        }

        return LocateToken(content, lineStart, line, '|', elementIndex, component, '^');
    }

    /// <summary>X12: NM1.8 / NM1.3.1 / N4.2 をsegment rowの区切り文字から求める。サブ要素区切りは ':'。</summary>
    private (int Start, int Length)? ResolveX12(string content, string path)
    {
        var match = X12PathRegex().Match(path);
        if (!match.Success)
        {
            return null;
        }

        var segmentName = match.Groups[1].Value.ToUpperInvariant();
        var element = int.Parse(match.Groups[2].Value);
        var component = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : (int?)null;
        if (element <= 0)
        {
            return null;
        }

        var (lineStart, line) = FindX12Segment(content, segmentName);
        if (line is null)
        {
            return null;
        }

        return LocateToken(content, lineStart, line, '*', element, component, ':');
    }

    /// <summary>segment行と要素番号からtoken位置を絞る。同じ値が別要素に出ても取り違えない。</summary>
    private (int Start, int Length)? LocateToken(string content, int lineStart, string line, char delimiter, int elementIndex, int? component, char componentDelimiter)
    {
        var elements = line.Split(delimiter);
        if (elementIndex >= elements.Length)
        {
            return null;
        }

        var offset = lineStart;
        for (var index = 0; index < elementIndex; index++)
        {
            offset += elements[index].Length + 1;
        }

        var element = elements[elementIndex];
        if (component is null or <= 0)
        {
            return (offset, element.Length);
        }

        // 繰り返し（"~"）は区別しない
        var subparts = element.Split(componentDelimiter);
        var componentIndex = component.Value - 1;
        if (componentIndex >= subparts.Length)
        {
            return (offset, element.Length);
        }

        for (var index = 0; index < componentIndex; index++)
        {
            offset += subparts[index].Length + 1;
        }

        return (offset, subparts[componentIndex].Length);
    }

    private (int LineStart, string? Line) FindLine(string content, string segmentName, int occurrence)
    {
        var count = 0;
        var lineStart = 0;
        while (lineStart < content.Length)
        {
            var lineEnd = content.IndexOfAny(['\r', '\n'], lineStart);
            if (lineEnd < 0)
            {
                lineEnd = content.Length;
            }

            var line = content[lineStart..lineEnd];
            if (line.StartsWith(segmentName + "|", StringComparison.Ordinal) || line.Equals(segmentName, StringComparison.Ordinal))
            {
                count++;
                if (count == occurrence)
                {
                    return (lineStart, line);
                }
            }

            lineStart = lineEnd + 1;
        }

        return (0, null);
    }

    /// <summary>X12: segment終端は "~"。改行で整形された入力も受ける。</summary>
    private (int Start, string? Segment) FindX12Segment(string content, string segmentName)
    {
        var start = 0;
        while (start < content.Length)
        {
            var end = content.IndexOfAny(['~', '\r', '\n'], start);
            var segmentEnd = end < 0 ? content.Length : end;
            var segmentStart = start;
            while (segmentStart < segmentEnd && content[segmentStart] == ' ')
            {
                segmentStart++;
            }

            var segment = content[segmentStart..segmentEnd];
            if (segment.StartsWith(segmentName + "*", StringComparison.Ordinal))
            {
                return (segmentStart, segment);
            }

            start = segmentEnd + 1;
        }

        return (0, null);
    }

    /// <summary>JSON: pointer ("/resourceType") を Utf8JsonReader でたどる。</summary>
    private (int Start, int Length)? ResolveJson(string content, string pointer)
    {
        var target = ParseJsonPointer(pointer);
        if (target.Count == 0)
        {
            return null;
        }

        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            var reader = new Utf8JsonReader(bytes);
            var path = new List<string>();
            string? pending = null;
            var arrayCounters = new Stack<int>();
            var containers = new Stack<bool>();

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        var opened = EnterSegment(containers, arrayCounters, ref pending);
                        if (opened is not null)
                        {
                            path.Add(opened);
                        }

                        containers.Push(reader.TokenType == JsonTokenType.StartArray);
                        if (reader.TokenType == JsonTokenType.StartArray)
                        {
                            arrayCounters.Push(0);
                        }

                        break;
                    case JsonTokenType.EndObject:
                        containers.Pop();
                        if (path.Count > 0)
                        {
                            path.RemoveAt(path.Count - 1);
                        }

                        break;
                    case JsonTokenType.EndArray:
                        containers.Pop();
                        arrayCounters.Pop();
                        if (path.Count > 0)
                        {
                            path.RemoveAt(path.Count - 1);
                        }

                        break;
                    case JsonTokenType.PropertyName:
                        pending = reader.GetString();
                        break;
                    default:
                        var token = EnterSegment(containers, arrayCounters, ref pending);
                        var here = path;
                        if (token is not null)
                        {
                            here = [.. path, token];
                        }

                        if (PathMatches(here, target))
                        {
                            // TokenStartIndex はUTF-8のバイト位置なので文字位置に直す
                            var start = System.Text.Encoding.UTF8.GetCharCount(bytes, 0, (int)reader.TokenStartIndex);
                            if (reader.TokenType == JsonTokenType.String)
                            {
                                // JSON文字列の両端引用符は値ではないので外す
                                var innerLength = content.IndexOf('"', start + 1) - (start + 1);
                                return innerLength > 0 ? (start + 1, innerLength) : null;
                            }

                            var end = start;
                            while (end < content.Length && ",]}\r\n \t".IndexOf(content[end]) < 0)
                            {
                                end++;
                            }

                            return (start, end - start);
                        }

                        break;
                }
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// XML: "//Observation/valueCodeableConcept/coding/..../@value" をたどる。属性は属性を含む要素のタグから値を探す。
    /// </summary>
    private (int Start, int Length)? ResolveXml(string content, string path)
    {
        var trimmed = path.Trim();

        // 末尾が属性 (.../@value) なら、その属性値の位置を返す
        var attributeMatch = XmlAttributeRegex().Match(trimmed);
        if (attributeMatch.Success)
        {
            var elementName = LastSegment(attributeMatch.Groups[1].Value);
            var attributeName = attributeMatch.Groups[2].Value;

            var tagStart = elementName is null ? 0 : content.IndexOf($"<{elementName}", StringComparison.Ordinal);
            if (tagStart < 0)
            {
                tagStart = 0;
            }

            var valueMatch = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(attributeName) + "\\s*=\\s*\"([^\"]*)\"").Match(content, tagStart);
            if (!valueMatch.Success)
            {
                return null;
            }

            var group = valueMatch.Groups[1];
            return (group.Index, group.Length);
        }

        var elementLocalName = LastSegment(trimmed);
        if (elementLocalName is null)
        {
            return null;
        }

        // 要素テキスト: <system>...</system>（属性が付いていても可）
        var elementPattern = new System.Text.RegularExpressions.Regex($"<{System.Text.RegularExpressions.Regex.Escape(elementLocalName)}(?:\\s[^>]*)?>([^<]+)</{System.Text.RegularExpressions.Regex.Escape(elementLocalName)}>");
        var elementMatch = elementPattern.Match(content);
        if (elementMatch.Success)
        {
            var group = elementMatch.Groups[1];
            return (group.Index, group.Length);
        }

        // 要素テキストが無く、値が value 属性にある場合（<code value="..."/>）だけここまで落ちる
        var attributeValuePattern = new System.Text.RegularExpressions.Regex("<" + System.Text.RegularExpressions.Regex.Escape(elementLocalName) + "[^>]*\\bvalue\\s*=\\s*\"([^\"]*)\"");
        var attributeValueMatch = attributeValuePattern.Match(content);
        if (attributeValueMatch.Success)
        {
            var group = attributeValueMatch.Groups[1];
            return (group.Index, group.Length);
        }

        return null;
    }

    /// <summary>解決不能な所見は、保全データにある値そのものを探す（安全側：見つからなければ印を付けない）。</summary>
    private (int Start, int Length)? ResolveLiteral(string content, string? observed)
    {
        if (string.IsNullOrWhiteSpace(observed))
        {
            return null;
        }

        var index = content.IndexOf(observed, StringComparison.Ordinal);
        return index >= 0 ? (index, observed.Length) : null;
    }

    private static List<string> ParseJsonPointer(string pointer)
    {
        var trimmed = pointer.Trim();
        if (trimmed.StartsWith('#'))
        {
            trimmed = trimmed[1..];
        }

        return [.. trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal))];
    }

    /// <summary>現在の容器が配列なら要素indexを返す、オブジェクトならpendingの名前を返す。</summary>
    private static string? EnterSegment(Stack<bool> containerIsArray, Stack<int> arrayCounters, ref string? pendingProperty)
    {
        if (containerIsArray.Count > 0 && containerIsArray.Peek())
        {
            var index = arrayCounters.Pop();
            arrayCounters.Push(index + 1);
            return index.ToString();
        }

        if (pendingProperty is not null)
        {
            var name = pendingProperty;
            pendingProperty = null;
            return name;
        }

        return null;
    }

    private static bool PathMatches(List<string> here, List<string> target)
    {
        if (here.Count != target.Count)
        {
            return false;
        }

        for (var index = 0; index < here.Count; index++)
        {
            if (!string.Equals(here[index], target[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static string? LastSegment(string path)
    {
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0 ? segments[^1] : null;
    }

    // SEG[n].field.component
    [System.Text.RegularExpressions.GeneratedRegex(@"^([A-Za-z0-9]{2,4})(?:\[(\d+)\])?\.(\d+)(?:\.(\d+))?$")]
    private static partial System.Text.RegularExpressions.Regex Hl7PathRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"^([A-Z][A-Z0-9]{1,2})[.]?(\d{1,2})(?:[.:](\d{1,2}))?$")]
    private static partial System.Text.RegularExpressions.Regex X12PathRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"^(.*)/@([A-Za-z_][\w.:-]*)$")]
    private static partial System.Text.RegularExpressions.Regex XmlAttributeRegex();
}
