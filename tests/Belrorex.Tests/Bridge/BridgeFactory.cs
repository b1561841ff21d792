using Belrorex.Bridge;
using Belrorex.Bridge.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Belrorex.Tests.Bridge;

/// <summary>
/// The Bridge as <c>Program.Main</c> builds it, in Development, with its local state in a temporary folder
/// (<c>Belrorex:DataPath</c>) that is deleted with the factory, and a known JWT signing secret so tests can sign
/// caller tokens (<see cref="JwtSecret"/>).
/// </summary>
public sealed class BridgeFactory : WebApplicationFactory<Program>
{
    /// <summary>The signing secret the Bridge validates bearer tokens with.</summary>
    public const string JwtSecret = "bridge-tests-signing-secret-of-at-least-32-bytes";

    /// <summary>This factory's data folder.</summary>
    public string DataPath { get; } = Directory.CreateTempSubdirectory("belrorex-bridge-").FullName;

    /// <inheritdoc />
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting(BridgeDataFolder.DataPathKey, DataPath);
        builder.UseSetting("Supabase:JwtSecret", JwtSecret);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try
        {
            Directory.Delete(DataPath, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open by a closing store is left for the temp folder's own cleanup.
        }
    }
}
