namespace Belrorex.Migrate.Bulk.Sources;

/// <summary>Creates the <see cref="IRowSource"/> that matches a connection string.</summary>
public interface IRowSourceFactory
{
    /// <summary>Returns a row source for the database the connection string names.</summary>
    IRowSource Create(string connectionString);
}
