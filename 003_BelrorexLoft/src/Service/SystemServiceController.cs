using Microsoft.Extensions.Logging;
using Belrorex.Core;

namespace Belrorex.Loft.Service;

/// <summary>
/// Installs and drives the Loft service with the operating system's service manager: the Windows
/// service control manager (<c>sc.exe</c>, service <c>BelrorexLoft</c>), systemd on Linux (unit
/// <c>belrorex-loft.service</c>) or launchd on macOS (daemon <c>com.belrorex.loft</c>). The
/// service runs the current executable with <c>--service --config &lt;default config path&gt;</c>.
/// </summary>
public sealed class SystemServiceController : IServiceController
{
    private const string WindowsServiceName = "BelrorexLoft";
    private const string SystemdUnit = "belrorex-loft.service";
    private const string SystemdUnitPath = "/etc/systemd/system/" + SystemdUnit;
    private const string LaunchdLabel = "com.belrorex.loft";
    private const string LaunchdPlistPath = "/Library/LaunchDaemons/" + LaunchdLabel + ".plist";

    private readonly IProcessRunner _runner;
    private readonly ILogger<SystemServiceController> _logger;
    private readonly ServiceControlPlatform _platform;

    public SystemServiceController(IProcessRunner runner, ILogger<SystemServiceController> logger)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _platform = OperatingSystem.IsWindows() ? ServiceControlPlatform.Windows
            : OperatingSystem.IsLinux() ? ServiceControlPlatform.Linux
            : OperatingSystem.IsMacOS() ? ServiceControlPlatform.MacOs
            : ServiceControlPlatform.Unsupported;
    }

    /// <inheritdoc />
    public async Task<Result<ServiceInstallState>> GetStateAsync(CancellationToken cancellationToken)
    {
        switch (_platform)
        {
            case ServiceControlPlatform.Windows:
            {
                var query = await _runner.RunAsync("sc.exe", ["query", WindowsServiceName], false, cancellationToken);
                // 1060: the specified service does not exist.
                if (query.ExitCode == 1060)
                    return Result<ServiceInstallState>.Success(ServiceInstallState.NotInstalled);
                if (!query.Succeeded)
                    return Result<ServiceInstallState>.Failure(Failed("sc.exe query", query));
                return Result<ServiceInstallState>.Success(query.StandardOutput.Contains("RUNNING", StringComparison.Ordinal)
                    ? ServiceInstallState.Running
                    : ServiceInstallState.Stopped);
            }

            case ServiceControlPlatform.Linux:
            {
                var show = await _runner.RunAsync("systemctl",
                    ["show", SystemdUnit, "--property=LoadState", "--property=ActiveState"], false, cancellationToken);
                if (!show.Succeeded)
                    return Result<ServiceInstallState>.Failure(Failed("systemctl show", show));
                if (show.StandardOutput.Contains("LoadState=not-found", StringComparison.Ordinal))
                    return Result<ServiceInstallState>.Success(ServiceInstallState.NotInstalled);
                return Result<ServiceInstallState>.Success(show.StandardOutput.Contains("ActiveState=active", StringComparison.Ordinal)
                    ? ServiceInstallState.Running
                    : ServiceInstallState.Stopped);
            }

            case ServiceControlPlatform.MacOs:
            {
                if (!File.Exists(LaunchdPlistPath))
                    return Result<ServiceInstallState>.Success(ServiceInstallState.NotInstalled);
                var list = await _runner.RunAsync("launchctl", ["list", LaunchdLabel], true, cancellationToken);
                // A loaded daemon with a running process lists its "PID".
                return Result<ServiceInstallState>.Success(list.Succeeded && list.StandardOutput.Contains("\"PID\"", StringComparison.Ordinal)
                    ? ServiceInstallState.Running
                    : ServiceInstallState.Stopped);
            }

            default:
                return Result<ServiceInstallState>.Failure(Unsupported());
        }
    }

    /// <inheritdoc />
    public async Task<Result> RegisterAsync(CancellationToken cancellationToken)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
            return Result.Failure(Error.Create("SERVICE_EXECUTABLE_UNKNOWN", "The path of the running executable is unknown."));

        var configPath = DefaultConfigPath();
        switch (_platform)
        {
            case ServiceControlPlatform.Windows:
                return await RunStepsAsync(cancellationToken,
                    ("sc.exe", ["create", WindowsServiceName,
                        "binPath=", $"\"{executable}\" --service --config \"{configPath}\"", "start=", "auto"]));

            case ServiceControlPlatform.Linux:
            {
                var unit = $"""
                    [Unit]
                    Description=Belrorex Loft interface monitor
                    After=network-online.target

                    [Service]
                    Type=notify
                    ExecStart="{executable}" --service --config "{configPath}"
                    Restart=on-failure

                    [Install]
                    WantedBy=multi-user.target

                    """;
                return await InstallFileAndRunAsync(unit, SystemdUnitPath, cancellationToken,
                    ("systemctl", ["daemon-reload"]),
                    ("systemctl", ["enable", SystemdUnit]));
            }

            case ServiceControlPlatform.MacOs:
            {
                var plist = $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
                    <plist version="1.0">
                    <dict>
                      <key>Label</key><string>{LaunchdLabel}</string>
                      <key>ProgramArguments</key>
                      <array>
                        <string>{System.Security.SecurityElement.Escape(executable)}</string>
                        <string>--service</string>
                        <string>--config</string>
                        <string>{System.Security.SecurityElement.Escape(configPath)}</string>
                      </array>
                      <key>RunAtLoad</key><false/>
                      <key>KeepAlive</key><false/>
                    </dict>
                    </plist>

                    """;
                return await InstallFileAndRunAsync(plist, LaunchdPlistPath, cancellationToken,
                    ("launchctl", ["load", "-w", LaunchdPlistPath]));
            }

            default:
                return Result.Failure(Unsupported());
        }
    }

    /// <inheritdoc />
    public Task<Result> StartAsync(CancellationToken cancellationToken) => _platform switch
    {
        ServiceControlPlatform.Windows => RunStepsAsync(cancellationToken, ("sc.exe", ["start", WindowsServiceName])),
        ServiceControlPlatform.Linux => RunStepsAsync(cancellationToken, ("systemctl", ["start", SystemdUnit])),
        ServiceControlPlatform.MacOs => RunStepsAsync(cancellationToken, ("launchctl", ["start", LaunchdLabel])),
        _ => Task.FromResult(Result.Failure(Unsupported())),
    };

    /// <inheritdoc />
    public Task<Result> StopAsync(CancellationToken cancellationToken) => _platform switch
    {
        ServiceControlPlatform.Windows => RunStepsAsync(cancellationToken, ("sc.exe", ["stop", WindowsServiceName])),
        ServiceControlPlatform.Linux => RunStepsAsync(cancellationToken, ("systemctl", ["stop", SystemdUnit])),
        ServiceControlPlatform.MacOs => RunStepsAsync(cancellationToken, ("launchctl", ["stop", LaunchdLabel])),
        _ => Task.FromResult(Result.Failure(Unsupported())),
    };

    /// <inheritdoc />
    public Task<Result> UninstallAsync(CancellationToken cancellationToken) => _platform switch
    {
        ServiceControlPlatform.Windows => RunStepsAsync(cancellationToken, ("sc.exe", ["delete", WindowsServiceName])),
        ServiceControlPlatform.Linux => RunStepsAsync(cancellationToken,
            ("systemctl", ["disable", "--now", SystemdUnit]),
            ("rm", ["-f", SystemdUnitPath]),
            ("systemctl", ["daemon-reload"])),
        ServiceControlPlatform.MacOs => RunStepsAsync(cancellationToken,
            ("launchctl", ["unload", "-w", LaunchdPlistPath]),
            ("rm", ["-f", LaunchdPlistPath])),
        _ => Task.FromResult(Result.Failure(Unsupported())),
    };

    /// <summary>Writes the file to a temporary place, installs it elevated, then runs the steps.</summary>
    private async Task<Result> InstallFileAndRunAsync(
        string contents, string targetPath, CancellationToken cancellationToken,
        params (string FileName, string[] Arguments)[] steps)
    {
        var staged = Path.Combine(Path.GetTempPath(), Path.GetFileName(targetPath));
        await File.WriteAllTextAsync(staged, contents, cancellationToken);
        try
        {
            var install = await RunStepsAsync(cancellationToken, ("install", ["-m", "0644", staged, targetPath]));
            return install.IsFailure ? install : await RunStepsAsync(cancellationToken, steps);
        }
        finally
        {
            File.Delete(staged);
        }
    }

    /// <summary>Runs each step elevated, stopping at the first that fails.</summary>
    private async Task<Result> RunStepsAsync(CancellationToken cancellationToken, params (string FileName, string[] Arguments)[] steps)
    {
        foreach (var (fileName, arguments) in steps)
        {
            var run = await _runner.RunAsync(fileName, arguments, true, cancellationToken);
            if (!run.Succeeded)
            {
                var error = Failed($"{fileName} {string.Join(' ', arguments)}", run);
                _logger.LogWarning("Service control step failed: {Error}", error.Message);
                return Result.Failure(error);
            }
        }

        return Result.Success();
    }

    private static Error Failed(string command, ProcessResult run) => Error.Create("SERVICE_CONTROL_FAILED",
        $"'{command}' exited with {run.ExitCode}: {(string.IsNullOrWhiteSpace(run.StandardError) ? run.StandardOutput : run.StandardError).Trim()}");

    private static Error Unsupported() => Error.Create("SERVICE_PLATFORM_UNSUPPORTED",
        "Service control is supported on Windows, Linux (systemd) and macOS (launchd) only.");

    /// <summary>The service's default configuration file, as the service itself resolves it.</summary>
    private static string DefaultConfigPath() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrorex", "config.yaml")
        : "/etc/belrorex/config.yaml";
}
