namespace Belrorex.Migrate.Analysis;

/// <summary>Describes a mapping rule.</summary>
public sealed record MigrateMappingRule(
    string Resource,
    string SourceField,
    string TargetPath,
    string Transform,
    string Confidence);
