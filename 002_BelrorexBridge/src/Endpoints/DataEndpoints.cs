/*
 * Registers routes on a caller-supplied route group for listing, reporting, installing and
 * removing local data packages through the injected IDataPackageManager. The read routes fetch
 * package or bundle records from the manager and map them through ToDto or ToBundleDto before
 * wrapping them in ApiResponse. The write routes first reject a blank package name and then call
 * the manager. A failed manager result becomes a 400 that carries the manager's own error message.
 * Nothing is stored between requests, and each handler gets the manager from dependency injection.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.Data;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// API endpoints for managing companion data packages (the local reference datasets —
/// cvx, snomed, etc.).
/// </summary>
public static class DataEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so registrations can be chained. The paths are relative
    /// to the group's prefix.
    /// </summary>
    public static RouteGroupBuilder MapDataPackageEndpoints(this RouteGroupBuilder group)
    {
        // GET /api/data/list — all available packages (installed + not).
        group.MapGet("/data/list", async ([FromServices] IDataPackageManager packages) =>
        {
            var all = await packages.ListPackagesAsync();
            return Results.Ok(ApiResponse<IReadOnlyList<DataPackageInfoDto>>.Ok(all.Select(ToDto).ToList()));
        })
        .Produces<ApiResponse<IReadOnlyList<DataPackageInfoDto>>>();

        // GET /api/data/status — installed packages with counts, size, version.
        group.MapGet("/data/status", async ([FromServices] IDataPackageManager packages) =>
        {
            var all = await packages.ListPackagesAsync();
            // Filters the same full list that /data/list returns rather than running a separate
            // query, so status shows only the entries whose IsInstalled is true.
            var installed = all.Where(p => p.IsInstalled).Select(ToDto).ToList();
            return Results.Ok(ApiResponse<IReadOnlyList<DataPackageInfoDto>>.Ok(installed));
        })
        .Produces<ApiResponse<IReadOnlyList<DataPackageInfoDto>>>();

        // GET /api/data/bundles — named collections of packages.
        group.MapGet("/data/bundles", ([FromServices] IDataPackageManager packages) =>
        {
            // Bundles come from a synchronous call, so this handler is not async, unlike the
            // package routes.
            var bundles = packages.ListBundles().Select(ToBundleDto).ToList();
            return Results.Ok(ApiResponse<IReadOnlyList<DataBundleDto>>.Ok(bundles));
        })
        .Produces<ApiResponse<IReadOnlyList<DataBundleDto>>>();

        // POST /api/data/install — install one package (fetch if missing).
        // Body: { "packageName": "cvx", "acceptLicense": false }
        group.MapPost("/data/install", async ([FromBody] DataPackageInstallRequest request, [FromServices] IDataPackageManager packages) =>
        {
            // Null, empty or whitespace-only names return a 400 before the manager is called, so
            // the manager never sees a blank name.
            if (string.IsNullOrWhiteSpace(request.PackageName))
                return ApiResults.BadRequest("VALIDATION_ERROR", "Package name is required.");

            // AcceptLicense is passed through unchanged. Whether a licensed package may install
            // without it is decided by the manager, not here.
            var result = await packages.InstallPackageAsync(request.PackageName, request.AcceptLicense);
            if (!result.IsSuccess)
                return ApiResults.BadRequest("DATA_PACKAGE_INSTALL_FAILED", result.Error.Message);

            // The N0 format groups digits and drops decimals; for example, a RecordCount of 12345
            // renders as "12,345" under an en-US culture.
            return Results.Ok(ApiResponse<DataPackageMessageDto>.Ok(new DataPackageMessageDto
            {
                Message = $"Installed {request.PackageName} ({result.Value.RecordCount:N0} records).",
            }));
        })
        .Produces<ApiResponse<DataPackageMessageDto>>();

        // POST /api/data/remove — remove an installed package.
        group.MapPost("/data/remove", async ([FromBody] DataPackageRemoveRequest request, [FromServices] IDataPackageManager packages) =>
        {
            if (string.IsNullOrWhiteSpace(request.PackageName))
                return ApiResults.BadRequest("VALIDATION_ERROR", "Package name is required.");

            // Any failure from the manager becomes a 400 with code DATA_PACKAGE_REMOVE_FAILED and
            // the manager's error text.
            var result = await packages.RemovePackageAsync(request.PackageName);
            if (!result.IsSuccess)
                return ApiResults.BadRequest("DATA_PACKAGE_REMOVE_FAILED", result.Error.Message);

            return Results.Ok(ApiResponse<DataPackageMessageDto>.Ok(new DataPackageMessageDto
            {
                Message = $"Removed {request.PackageName}.",
            }));
        })
        .Produces<ApiResponse<DataPackageMessageDto>>();

        return group;
    }

    /// <summary>
    /// RecordCount is sent as a string. It is filled only when the package is installed and has a
    /// manifest; otherwise it is null. Size is always null in this mapping.
    /// </summary>
    private static DataPackageInfoDto ToDto(PackageInfo p) => new()
    {
        Name = p.Name,
        Installed = p.IsInstalled,
        RequiresLicense = p.RequiresLicense,
        DataType = p.DataType,
        License = p.License,
        Description = p.Description,
        Version = p.Version,
        RecordCount = p.IsInstalled ? p.Manifest?.RecordCount.ToString() : null,
        Size = null,
    };

    /// <summary>
    /// Copies the bundle fields one-to-one. The Packages reference is assigned as it is.
    /// </summary>
    private static DataBundleDto ToBundleDto(BundleInfo b) => new()
    {
        Name = b.Name,
        DisplayName = b.DisplayName,
        Description = b.Description,
        License = b.License,
        Packages = b.Packages,
    };
}
