using System.Net;
using System.Text;

namespace Belrorex.Loft.Alerts;

/// <summary>
/// Sends each alert as an HTML e-mail through an <see cref="ILoftEmailSender"/> (SendGrid, say).
/// A failed send is reported on standard error and does not throw.
/// </summary>
public class EmailAlertProvider : IAlertProvider
{
    private readonly ILoftEmailSender _sender;
    private readonly string _from;
    private readonly IReadOnlyList<string> _to;

    public string ProviderType => "email";

    public bool SendsOffDevice => true;

    public EmailAlertProvider(ILoftEmailSender sender, string from, IReadOnlyList<string> to)
    {
        _sender = sender;
        _from = from;
        _to = to;
    }

    public async Task SendAlertAsync(LoftAlert alert, CancellationToken cancellationToken = default)
    {
        var html = new StringBuilder()
            .Append("<h2>").Append(WebUtility.HtmlEncode($"[Loft] {alert.Severity}: {alert.Summary}")).Append("</h2>")
            .Append("<p>").Append(WebUtility.HtmlEncode(
                $"Source: {alert.FilePath} | Errors: {alert.ErrorCount}, Warnings: {alert.WarningCount} | {alert.Timestamp:O}"))
            .Append("</p>");
        if (alert.Details.Count > 0)
        {
            html.Append("<ul>");
            foreach (var detail in alert.Details)
                html.Append("<li>").Append(WebUtility.HtmlEncode(detail)).Append("</li>");
            html.Append("</ul>");
        }

        var result = await _sender.SendAsync(
            new LoftEmailMessage(_from, _to, $"[Loft] {alert.Severity}: {alert.Summary}", html.ToString()),
            cancellationToken);
        if (result.IsFailure)
            Console.Error.WriteLine($"[LOFT] E-mail alert failed: {result.Error.Message}");
    }
}
