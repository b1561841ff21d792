namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>Whether a failed run may be retried.</summary>
public enum LumenRetryContract
{
    /// <summary>A failure caused by the provider may be retried as is.</summary>
    ProviderRetryable
}
