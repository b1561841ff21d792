namespace Belrorex.Bridge.Services;

/// <summary>
/// The loaded entity schemas, counted into the schema store's total.
/// </summary>
public interface IEntityStore
{
    /// <summary>Number of entity schemas loaded.</summary>
    int Count { get; }
}
