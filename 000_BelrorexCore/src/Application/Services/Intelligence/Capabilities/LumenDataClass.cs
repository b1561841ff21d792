namespace Belrorex.Core.Application.Services.Intelligence.Capabilities;

/// <summary>The kind of data a capability or artifact holds.</summary>
public enum LumenDataClass
{
    Sensitive,
    OperationalEvidence,
    Redacted
}
