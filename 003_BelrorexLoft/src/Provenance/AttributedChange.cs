/*
 * Pairs a change marker with an elapsed time as an immutable value.
 */
using System;

namespace Belrorex.Loft.Provenance;

/// <summary>
/// Two instances are equal when both Marker and Elapsed match.
/// </summary>
public sealed record AttributedChange( ChangeMarker Marker, TimeSpan Elapsed );
