namespace Belrorex.Core.Application.Services.Licensing;

/// <summary>
/// Reads the licence public key from the <c>BELROREX_LICENSE_PUBLIC_KEY</c> environment variable.
/// No key ships with the product: without the variable every licence key fails validation.
/// </summary>
public sealed class EnvironmentLicensePublicKeyProvider : ILicensePublicKeyProvider
{
    /// <summary>The environment variable that holds the PEM public key.</summary>
    public const string VariableName = "BELROREX_LICENSE_PUBLIC_KEY";

    /// <inheritdoc />
    public string? GetPublicKeyPem()
    {
        var pem = Environment.GetEnvironmentVariable(VariableName);
        return string.IsNullOrWhiteSpace(pem) ? null : pem;
    }
}
