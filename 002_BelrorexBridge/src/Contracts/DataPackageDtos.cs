namespace Belrorex.Bridge.Contracts;

/// <summary>A named collection of data packages.</summary>
public record DataBundleDto
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public string? Description { get; init; }
    public required string License { get; init; }
    public IReadOnlyList<string> Packages { get; init; } = new List<string>();
}

/// <summary>POST /api/data/install body.</summary>
public record DataPackageInstallRequest
{
    public string PackageName { get; init; } = string.Empty;
    public bool AcceptLicense { get; init; }
}

/// <summary>POST /api/data/remove body.</summary>
public record DataPackageRemoveRequest
{
    public string PackageName { get; init; } = string.Empty;
}

/// <summary>What an install or removal did, in words.</summary>
public record DataPackageMessageDto
{
    public required string Message { get; init; }
}
