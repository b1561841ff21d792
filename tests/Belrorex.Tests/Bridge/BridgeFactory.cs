using Belrorex.Bridge;
using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Configuration;
using Belrorex.Core.Application.Services.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Belrorex.Tests.Bridge;

/// <summary>
/// The Bridge as <c>Program.Main</c> builds it, in Development, with its local state in a temporary folder
/// (<c>Belrorex:DataPath</c>) that is deleted with the factory, and a known JWT signing secret so tests can sign
/// caller tokens (<see cref="JwtSecret"/>). The local profile (licence key, dev tier) is kept in that folder too, instead
/// of the home folder, so tests that sign in don't change the tier other tests see.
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
        builder.ConfigureTestServices(services => services.AddSingleton<IAuthProvider>(provider => new LocalProfileAuthProvider(
            provider.GetRequiredService<LicenseKeyValidator>(),
            provider.GetRequiredService<ITimeProvider>(),
            provider.GetRequiredService<ILogger<LocalProfileAuthProvider>>(),
            Path.Combine(DataPath, "profile.json"))));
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
