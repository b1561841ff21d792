/*
 * Writes each alert to the supplied text writer as one pipe-separated summary line, followed by
 * one indented line per detail. SendsOffDevice is false, so the registry passes this provider the
 * unscrubbed alert.
 */
namespace Belrorex.Loft.Alerts;

public class ConsoleAlertProvider : IAlertProvider
{
    private readonly TextWriter _writer;

    public string ProviderType => "console";

    public bool SendsOffDevice => false;

    public ConsoleAlertProvider(TextWriter errorWriter)
    {
        _writer = errorWriter;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var line = $"[LOFT ALERT] {alert.Timestamp:HH:mm:ss} | {alert.Severity} | {alert.FilePath} | {alert.Summary} | Errors: {alert.ErrorCount}, Warnings: {alert.WarningCount}";
        await _writer.WriteLineAsync(line);

        foreach (var detail in alert.Details)
        {
            await _writer.WriteLineAsync("  " + detail);
        }
    }
}
