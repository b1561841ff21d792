using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Reachability;

// ─────────────────────────────────────────────────────────────────────────
// The one production opener: the provider's own client.
//
// Discipline:
//   - The connection string is the admitted shape only (server, database,
//     Encrypt, TrustServerCertificate, timeout fields — SqlServerTarget/
//     PostgresTarget). Never logged; the caller's redacted audit label is
//     the persistence boundary.
//   - One provider client per call, opened once, closed and DISPOSED in a
//     finally whatever happened — the string does not survive the call
//     through this object (no cached connection object).
//   - Failure classification: an authentication error class →
//     Refused + admission-reason detail; any other provider 'could not
//     connect' class → Unreachable + detail; a connection string neither
//     provider accepts → NotAttempted. Anything else propagates.
//   - The passed timeout bounds the open: the string's own
//     timeout/connect-timeout attributes are never extended by it
//     (admission reasons out loud).
// ─────────────────────────────────────────────────────────────────────────

public sealed class AdoDatastoreSessionOpener : IDatastoreSessionOpener
{
    /// <summary>
    /// Returns a classified outcome for provider failures. Caller cancellation is never caught and
    /// reaches the caller as OperationCanceledException.
    /// </summary>
    public async Task<DatastoreSessionResult> OpenAsync(
        BoundDatastoreConnection admitted, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(admitted);
        ct.ThrowIfCancellationRequested();

        System.Data.Common.DbConnection connection;
        try
        {
            // Any provider other than SqlServer is opened with Npgsql. Construction alone parses
            // the string, so a malformed one fails here before any network use.
            connection = admitted.Provider == DatastoreProvider.SqlServer
                ? new Microsoft.Data.SqlClient.SqlConnection(admitted.ConnectionString)
                : new Npgsql.NpgsqlConnection(admitted.ConnectionString);
        }
        catch (ArgumentException)
        {
            // Driver-level assembly refused the resolved connection string.
            return new DatastoreSessionResult(
                DatastoreSessionOutcome.NotAttempted, null,
                "The resolved connection string was not accepted by either provider.");
        }

        // Linked so that either the caller's token or the timeout ends the open. CancelAfter
        // inside the try means a timeout surfaces as OperationCanceledException from OpenAsync.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            linked.CancelAfter(timeout);
            await connection.OpenAsync(linked.Token).ConfigureAwait(false);
            // ServerVersion is read while the connection is still open, before CloseAsync.
            var version = connection.ServerVersion;
            await connection.CloseAsync().ConfigureAwait(false);
            return new DatastoreSessionResult(DatastoreSessionOutcome.Opened, version, null);
        }
        catch (System.Data.Common.DbException ex) when (IsAuthenticationFailure(ex))
        {
            return new DatastoreSessionResult(
                DatastoreSessionOutcome.Refused, null,
                "The datastore refused authentication.");
        }
        catch (Exception ex) when (
            ex is System.Data.Common.DbException
            or InvalidOperationException or System.IO.IOException
            or OperationCanceledException &&
            !ct.IsCancellationRequested)
        {
            return new DatastoreSessionResult(
                DatastoreSessionOutcome.Unreachable, null,
                "The datastore session could not be established.");
        }
        finally
        {
            // Runs on every path after construction, including uncaught exceptions, so the
            // connection object never outlives the call.
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    // SQL Server: 18456 "Login failed for user". PostgreSQL: SQLSTATE class
    // 28 (invalid authorization specification / invalid password). Anything
    // else from either provider is a different failure class — never
    // reclassified here.
    private static bool IsAuthenticationFailure(System.Data.Common.DbException ex) => ex switch
    {
        Microsoft.Data.SqlClient.SqlException sql => sql.Number == 18456,
        Npgsql.PostgresException pg => pg.SqlState is "28P01" or "28000",
        _ => false,
    };
}
