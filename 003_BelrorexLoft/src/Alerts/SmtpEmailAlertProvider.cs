using System.Net;
using System.Net.Mail;
using System.Text;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Sends each alert as a plain-text e-mail through an SMTP server. A failed send is reported on
/// standard error and does not throw.
/// </summary>
public class SmtpEmailAlertProvider : IAlertProvider
{
    private readonly SmtpEmailOptions _options;

    public string ProviderType => "smtp";

    public bool SendsOffDevice => true;

    public SmtpEmailAlertProvider(SmtpEmailOptions options)
    {
        _options = options;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var body = new StringBuilder()
            .AppendLine($"{alert.Severity}: {alert.Summary}")
            .AppendLine($"Source: {alert.FilePath}")
            .AppendLine($"Errors: {alert.ErrorCount}, Warnings: {alert.WarningCount}")
            .AppendLine($"Time: {alert.Timestamp:O}");
        foreach (var detail in alert.Details)
            body.AppendLine("  " + detail);

        using var message = new MailMessage
        {
            From = new MailAddress(_options.From),
            Subject = $"[Loft] {alert.Severity}: {alert.Summary}",
            Body = body.ToString()
        };
        foreach (var recipient in _options.To)
            message.To.Add(recipient);

        using var client = new SmtpClient(_options.Host, _options.Port) { EnableSsl = _options.UseTls };
        if (!string.IsNullOrEmpty(_options.Username) && !string.IsNullOrEmpty(_options.Password))
            client.Credentials = new NetworkCredential(_options.Username, _options.Password);

        try
        {
            await client.SendMailAsync(message, cancellationToken);
        }
        catch (SmtpException ex)
        {
            Console.Error.WriteLine($"[LOFT] SMTP alert failed: {ex.Message}");
        }
    }
}
