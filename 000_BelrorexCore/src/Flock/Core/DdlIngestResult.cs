using Belrorex.Flock.Core.Model;

namespace Belrorex.Flock.Core;

/// <summary>A schema parsed from DDL, with a warning for each statement or reference it could not use.</summary>
public sealed record DdlIngestResult(DatabaseSchema Schema, IReadOnlyList<string> Warnings);
