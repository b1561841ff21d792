/*
 * Contract that sends one email message and returns the outcome as a Result.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Alerts;

public interface ILoftEmailSender
{
    Task<Result> SendAsync(LoftEmailMessage message, CancellationToken cancellationToken = default);
}
