namespace Belrorex.Migrate.Analysis;

/// <summary>Describes how one source adapter's columns map to FHIR, for migration planning.</summary>
public interface IMigrateMappingCatalog
{
    /// <summary>The adapter key the catalog belongs to.</summary>
    string AdapterKey { get; }

    /// <summary>Every column-to-element mapping rule of the adapter.</summary>
    IReadOnlyList<MigrateMappingRule> GetRules();

    /// <summary>Known information losses for the given resource families.</summary>
    IReadOnlyList<MigrateLossItem> GetLossItems(IReadOnlyCollection<string> resourceFamilies);
}
