namespace Belrorex.Core.Application.Services.Delivery;

/// <summary>
/// Checks the private-key path of an SFTP connection before a key is loaded from it.
/// </summary>
public sealed class SftpPrivateKeyPathValidator
{
    /// <summary>
    /// Returns the full path of the key file, or a failure when the path is blank or names no file.
    /// </summary>
    public Result<string> Validate(string? privateKeyPath)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath))
            return Result<string>.Failure(Error.Validation("A private key path is required."));

        var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(privateKeyPath.Trim()));
        if (!File.Exists(fullPath))
            return Result<string>.Failure(Error.Create("SFTP_KEY_NOT_FOUND", $"Private key file not found: {fullPath}"));

        return Result<string>.Success(fullPath);
    }
}
