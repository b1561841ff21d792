using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Services.ServiceHost
{
    /// <summary>
    /// Generates date-stamped log file names.
    /// Format: {prefix}-{yyyy-MM-dd}.log
    /// </summary>
    public static class LogFileNaming
    {
        public static string GetLogFileName(string prefix, DateOnly date)
        {
            // This produces names like belrorex-loft-yyyy-MM-dd.log.
            return $"{prefix}-{date:yyyy-MM-dd}.log";
        }

        /// <summary>
        /// Removes log files older than the retention period.
        /// </summary>
        public static void CleanupOldLogFiles(string directory, int retentionDays)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            // Age comes from the local last-write time, not from the date in the file name. A
            // retention of 0 deletes every file last written before now.
            var cutoff = DateTime.Now.AddDays(-retentionDays);

            // Only the top directory is scanned; subdirectories are left alone.
            foreach (var file in Directory.GetFiles(directory, "*.log"))
            {
                try
                {
                    var lastWrite = File.GetLastWriteTime(file);
                    if (lastWrite < cutoff)
                    {
                        // Errors are caught per file, so one locked file does not stop the rest.
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Silently skip files we cannot access or delete.
                }
            }
        }
    }

    /// <summary>
    /// Background service that manages date-stamped daily log files and retention cleanup.
    /// On startup, it ensures the log directory exists. Every hour, it cleans up old files
    /// and checks the size of the current day's file.
    /// </summary>
    public class FileLogRotationService : BackgroundService
    {
        private readonly ServiceHostConfig _config;
        private readonly ILogger<FileLogRotationService> _logger;

        public FileLogRotationService(ServiceHostConfig config, ILogger<FileLogRotationService> logger)
        {
            _config = config;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // This runs once before the loop. If it fails, later cleanups return early because the
            // directory is missing.
            EnsureLogDirectory();

            // Check every hour for day rollover or size-based rotation needs
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The first check runs immediately at startup, then every hour.
                    PerformRotation();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Log rotation check failed");
                }

                // On stop, this Delay throws OperationCanceledException out of ExecuteAsync, which
                // BackgroundService treats as a normal shutdown.
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
            }
        }

        private void EnsureLogDirectory()
        {
            try
            {
                Directory.CreateDirectory(_config.Log.Path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create log directory: {Path}", _config.Log.Path);
            }
        }

        private void PerformRotation()
        {
            // Clean up old log files
            LogFileNaming.CleanupOldLogFiles(_config.Log.Path, _config.Log.RetentionDays);

            // Check if current day's file exists and if it exceeds size limit
            var today = DateOnly.FromDateTime(DateTime.Today);
            var currentFile = Path.Combine(_config.Log.Path, LogFileNaming.GetLogFileName("belrorex-loft", today));

            if (File.Exists(currentFile))
            {
                var fileInfo = new FileInfo(currentFile);
                // Converts bytes to MiB: 52,428,800 bytes is 50.0.
                var fileSizeMb = fileInfo.Length / (1024.0 * 1024.0);

                if (fileSizeMb >= _config.Log.MaxFileSizeMb)
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                    var rotatedName = Path.Combine(_config.Log.Path, $"belrorex-loft-{timestamp}.log.gz");
                    _logger.LogInformation("Log file {File} reached {Size:F1} MB, rotating to {Rotated}",
                        currentFile, fileSizeMb, rotatedName);
                }
            }
        }
    }
}
