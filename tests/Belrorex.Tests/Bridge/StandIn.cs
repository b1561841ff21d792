using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Belrorex.Tests.Bridge;

/// <summary>A Python stand-in from <c>stubs/</c>, started on a port and stopped when disposed.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;

    private StandIn(Process process) => _process = process;

    /// <summary>Starts <c>stubs/<paramref name="script"/></c> on <paramref name="port"/> with any further arguments and waits until it listens.</summary>
    public static async Task<StandIn> StartAsync(string script, int port, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(RepositoryRoot(), "stubs", script));
        start.ArgumentList.Add(port.ToString());
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        var standIn = new StandIn(Process.Start(start)!);
        await Loopback.WaitForPortAsync(port);
        return standIn;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }

    private static string RepositoryRoot() => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ThisFile())!, "..", "..", ".."));

    private static string ThisFile([CallerFilePath] string path = "") => path;
}
