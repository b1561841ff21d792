namespace Belrorex.Loft.Contracts;

/// <summary>
/// Persistence for learned and locked interface contracts. An interface owns its
/// contract; its id namespaces its version tree, so every version lookup needs
/// both halves of the pair. <see cref="GetAsync"/> returning null is "no such
/// version", not an error.
/// </summary>
public interface IContractStore
{
    /// <summary>
    /// Both ids are needed because versions are namespaced per interface; null means no such
    /// version.
    /// </summary>
    Task<InterfaceContract?> GetAsync(string interfaceId, string version, CancellationToken ct = default);

    /// <summary>
    /// Contracts are addressed by interface id and version, so a contract's pair decides which
    /// entry a save writes.
    /// </summary>
    Task SaveAsync(InterfaceContract contract, CancellationToken ct = default);

    /// <summary>The interface's versions, oldest first.</summary>
    Task<IReadOnlyList<InterfaceContract>> ListAsync(string interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Contracts in a lifecycle state across every interface, oldest first.
    /// </summary>
    Task<IReadOnlyList<InterfaceContract>> FindAsync(ContractState state, CancellationToken ct = default);

    /// <summary>
    /// Every interface id that holds at least one contract, in ordinal order.
    /// Deliberately distinct from <see cref="FindAsync"/>: an interface can hold
    /// only deprecated contracts, and a sweep that walks interfaces must still reach it.
    /// </summary>
    Task<IReadOnlyList<string>> ListInterfaceIdsAsync(CancellationToken ct = default);
}
