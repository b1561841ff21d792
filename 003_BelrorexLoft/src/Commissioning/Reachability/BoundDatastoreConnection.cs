namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// A datastore connection bound for one address. Its connection string is internal and never
/// shown by <see cref="ToString"/>.
/// </summary>
public sealed class BoundDatastoreConnection
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create a bound connection.
    /// </summary>
    internal BoundDatastoreConnection(DatastoreProvider provider, DependencyHostPort address, string connectionString)
    {
        Provider = provider;
        Address = address;
        ConnectionString = connectionString;
    }

    public DatastoreProvider Provider { get; }

    public DependencyHostPort Address { get; }

    /// <summary>
    /// Resolved connection string.
    /// </summary>
    internal string ConnectionString { get; }

    /// <summary>
    /// Interpolation and logging print this placeholder instead of the connection string.
    /// </summary>
    public override string ToString() => "[credential withheld]";
}
