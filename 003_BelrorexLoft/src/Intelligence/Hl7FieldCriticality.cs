using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Hardcoded field criticality for HL7v2 messages.
/// Designed for HL7v2; FHIR would use resource-type-based criticality.
/// </summary>
internal static class Hl7FieldCriticality
{
    /// <summary>
    /// HL7 fields considered critical (patient identity, orders, results).
    /// Format: SEGMENT.FIELD (without array indices).
    /// </summary>
    internal static readonly HashSet<string> CriticalFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "PID.3",   // Patient Identifier List
        "PID.5",   // Patient Name
        "OBX.5",   // Observation Value
        "RXE.2",   // Give Code (medication ordered/given)
        "DG1.3"    // Diagnosis Code
    };

    /// <summary>
    /// HL7 fields considered warnings (routing, metadata).
    /// </summary>
    internal static readonly HashSet<string> WarningFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "MSH.9",   // Message Type
        "MSH.10",  // Message Control ID
        "PV1.19"   // Visit Number
    };

    /// <summary>
    /// Checks if a field path (without indices) is critical.
    /// </summary>
    internal static bool IsCriticalRoot(string fieldPath)
    {
        // Matching ignores case, so "pid.3[2]" counts as critical just as "PID.3" does.
        string root = ExtractFieldRoot(fieldPath);
        return CriticalFields.Contains(root);
    }

    /// <summary>
    /// Checks if a field path (without indices) is a warning field.
    /// </summary>
    internal static bool IsWarningRoot(string fieldPath)
    {
        string root = ExtractFieldRoot(fieldPath);
        return WarningFields.Contains(root);
    }

    /// <summary>
    /// Extracts SEGMENT.FIELD from a closure path.
    /// E.g., "PID.3[1].5" → "PID.3"
    /// </summary>
    internal static string ExtractFieldRoot(string path)
    {
        // Null or empty input comes back unchanged, so IsCriticalRoot and IsWarningRoot see no
        // match rather than throwing.
        if (string.IsNullOrEmpty(path)) return path;
        
        // Remove array indices first
        int bracketIndex = path.IndexOf('[');
        // Everything from the first bracket on is cut, so "PID.3[1].5" becomes "PID.3" before
        // splitting and "OBX[2].5" becomes just "OBX".
        if (bracketIndex >= 0)
            path = path.Substring(0, bracketIndex);
        
        // Get SEGMENT.FIELD (first two parts)
        string[] parts = path.Split('.');
        // A path with no dot, such as "PID", comes back whole and never matches either set.
        if (parts.Length < 2) return path;
        
        return $"{parts[0]}.{parts[1]}";
    }

    /// <summary>
    /// Extracts segment name from path.
    /// E.g., "PID.3" → "PID"
    /// </summary>
    internal static string ExtractSegmentName(string path)
    {
        // This does not check for null, so unlike ExtractFieldRoot it throws when given a null
        // path.
        int dotIndex = path.IndexOf('.');
        return dotIndex >= 0 ? path.Substring(0, dotIndex) : path;
    }
}
