/*
 * Authenticates a local user from a JSON profile file kept under the user's home folder and caches
 * the outcome for 30 days. ValidateAsync returns the cached result until it expires, and otherwise
 * calls LoadAndValidateAsync. That method reads the file and takes the tier from a license key
 * checked by LicenseKeyValidator. When there is no key and the build is not a release build, it
 * takes the tier from a dev_tier preference instead. ActivateAsync writes the file, clears the
 * cache and validates again. GetProfileAsync goes through ValidateAsync, so the profile and the
 * result share one expiry.
 */
using System.Text.Json;
using Belrorex.Core.Application.Services.Licensing;
using Belrorex.Core.Common.Types;
using Microsoft.Extensions.Logging;

namespace Belrorex.Bridge.Auth;

public class LocalProfileAuthProvider : IAuthProvider
{
    private readonly LicenseKeyValidator _validator;
    private readonly ITimeProvider _timeProvider;
    private readonly Belrorex.Core.Application.Interfaces.Subscription.IBuildInfoProvider _buildInfo;
    private readonly ILogger<LocalProfileAuthProvider> _logger;
    private readonly string _profilePath;

    private AuthResult? _cachedResult;
    private UserProfile? _cachedProfile;
    /// <summary>
    /// Starts at MinValue so the freshness check fails until a first load has run.
    /// </summary>
    private DateTimeOffset _cacheExpiry = DateTimeOffset.MinValue;

    internal static readonly TimeSpan CacheDuration = TimeSpan.FromDays(30);

    public LocalProfileAuthProvider(
        LicenseKeyValidator validator,
        ITimeProvider timeProvider,
        ILogger<LocalProfileAuthProvider> logger,
        Belrorex.Core.Application.Interfaces.Subscription.IBuildInfoProvider? buildInfo = null)
        : this(validator, timeProvider, logger, GetDefaultProfilePath(), buildInfo)
    {
    }

    internal LocalProfileAuthProvider(
        LicenseKeyValidator validator,
        ITimeProvider timeProvider,
        ILogger<LocalProfileAuthProvider> logger,
        string profilePath,
        Belrorex.Core.Application.Interfaces.Subscription.IBuildInfoProvider? buildInfo = null)
    {
        _validator = validator;
        _timeProvider = timeProvider;
        _buildInfo = buildInfo ?? Belrorex.Core.Application.Services.Subscription.BuildInfoProvider.Default;
        _logger = logger;
        _profilePath = profilePath;
    }

    /// <summary>
    /// Is false until a validation has produced a profile, even if the file exists.
    /// </summary>
    public bool IsAuthenticated => _cachedProfile is not null;

    public async Task<AuthResult> ValidateAsync(CancellationToken cancellationToken = default)
    {
        // Return cached result if still fresh
        if (_cachedResult is not null && _timeProvider.GetUtcNow() < _cacheExpiry)
        {
            // Failed results are cached too, so a missing file stays Invalid until expiry or until
            // ActivateAsync runs.
            return _cachedResult;
        }

        var (result, profile) = await LoadAndValidateAsync(cancellationToken);
        _cachedResult = result;
        _cachedProfile = profile;
        // Expiry counts from the end of the load; a load at day 0 serves cached results until day
        // 30.
        _cacheExpiry = _timeProvider.GetUtcNow().Add(CacheDuration);

        return result;
    }

    public async Task<UserProfile?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        await ValidateAsync(cancellationToken);
        return _cachedProfile;
    }

    /// <summary>
    /// Writes the profile file, invalidates the cached state and re-validates from disk.
    /// </summary>
    internal async Task<AuthResult> ActivateAsync(
        string username,
        string email,
        string licenseKey,
        Dictionary<string, string>? preferences,
        CancellationToken cancellationToken = default)
    {
        var profile = new ProfileFileData
        {
            Username = username,
            Email = email,
            LicenseKey = licenseKey,
            ActivatedAt = _timeProvider.GetUtcNow(),
            Preferences = preferences ?? new()
        };

        // WriteAllTextAsync does not create folders, so the parent folder is created on the first
        // activation.
        var directory = Path.GetDirectoryName(_profilePath)!;
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes camelCase names, and the case-insensitive read at load time matches them.
        var json = JsonSerializer.Serialize(profile, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        await File.WriteAllTextAsync(_profilePath, json, cancellationToken);

        // Bust cache
        _cachedResult = null;
        _cachedProfile = null;
        _cacheExpiry = DateTimeOffset.MinValue;

        // Returns the result of re-reading the file just written, so the license check decides the
        // tier, not the arguments.
        return await ValidateAsync(cancellationToken);
    }

    private async Task<(AuthResult, UserProfile?)> LoadAndValidateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_profilePath))
        {
            _logger.LogDebug("No profile file at {Path}", _profilePath);
            // A missing file gives Invalid with no profile, whereas unreadable content gives
            // FreeFallback.
            return (AuthResult.Invalid("No profile file found"), null);
        }

        try
        {
            var json = await File.ReadAllTextAsync(_profilePath, cancellationToken);
            var data = JsonSerializer.Deserialize<ProfileFileData>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Deserialize yields null when the file holds a literal JSON null.
            if (data is null)
            {
                return (AuthResult.FreeFallback("Profile file is empty or malformed"), null);
            }

            // Validate license key if one is present
            var tier = SubscriptionTier.Free;
            DateTimeOffset? expiryDate = null;

            if (!string.IsNullOrWhiteSpace(data.LicenseKey))
            {
                // The key is checked against the stored email; when the check fails, the result is
                // still Valid, but at the Free tier with no expiry date.
                var licenseResult = _validator.Validate(data.LicenseKey, data.Email);
                if (licenseResult.IsValid && licenseResult.Payload is not null)
                {
                    tier = licenseResult.Payload.Tier;
                    expiryDate = licenseResult.Payload.ExpiryDate;
                }
                else
                {
                    _logger.LogInformation(
                        "License key validation failed: {Error}. Falling back to Free tier",
                        licenseResult.ErrorMessage);
                }
            }
            else if (!_buildInfo.IsReleaseBuild())
            {
                // Non-release builds without a license key honour a dev_tier preference.
                if (data.Preferences?.TryGetValue("dev_tier", out var tierStr) == true
                    && Enum.TryParse<SubscriptionTier>(tierStr, ignoreCase: true, out var devTier))
                {
                    // For example, dev_tier "professional" parses case-insensitively to
                    // Professional; an unknown value leaves Free. A present license key skips this
                    // branch.
                    tier = devTier;
                    _logger.LogInformation("Using dev_tier preference: {Tier}", tier);
                }
            }

            var userProfile = new UserProfile(
                data.Username ?? data.Email?.Split('@')[0] ?? "local",
                data.Email ?? "",
                tier,
                data.ActivatedAt ?? _timeProvider.GetUtcNow(),
                data.Preferences ?? new());

            return (AuthResult.Valid(tier, expiryDate), userProfile);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only JSON and IO errors are mapped to FreeFallback; other exceptions propagate and
            // leave the cache untouched.
            _logger.LogWarning(ex, "Failed to read profile file, falling back to Free tier");
            return (AuthResult.FreeFallback("Failed to read profile: " + ex.Message), null);
        }
    }

    internal static string GetDefaultProfilePath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Resolves to <home>/.belrorex/profile.json.
        return Path.Combine(home, ".belrorex", "profile.json");
    }

    /// <summary>
    /// Every property is nullable so that partial files still deserialize.
    /// </summary>
    internal sealed class ProfileFileData
    {
        public string? Username { get; set; }
        public string? Email { get; set; }
        public string? LicenseKey { get; set; }
        public DateTimeOffset? ActivatedAt { get; set; }
        public Dictionary<string, string>? Preferences { get; set; }
    }
}
