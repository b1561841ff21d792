using System.Text.Json;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Appends each alert as one JSON line to a local file. Local provider, so it receives alerts
/// unscrubbed.
/// </summary>
public class FileAlertProvider : IAlertProvider
{
    private readonly string _filePath;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public string ProviderType => "file";

    public bool SendsOffDevice => false;

    public FileAlertProvider(string filePath)
    {
        _filePath = filePath;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var line = JsonSerializer.Serialize(alert) + Environment.NewLine;
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await File.AppendAllTextAsync(_filePath, line, cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
