using Belrorex.Bridge.Auth;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.Mcp;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Generation;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// <see cref="IMcpConsumerService"/> over the Core generation, validation and de-identification
/// services and the MCP tool advertiser.
/// </summary>
public sealed class McpConsumerService : IMcpConsumerService
{
    private readonly IMessageGenerationService _generation;
    private readonly IMessageValidationService _validation;
    private readonly IDeIdentificationService _deIdentification;
    private readonly IMcpToolAdvertiser _advertiser;
    private readonly TenantContext _tenant;

    public McpConsumerService(
        IMessageGenerationService generation,
        IMessageValidationService validation,
        IDeIdentificationService deIdentification,
        IMcpToolAdvertiser advertiser,
        TenantContext tenant)
    {
        _generation = generation;
        _validation = validation;
        _deIdentification = deIdentification;
        _advertiser = advertiser;
        _tenant = tenant;
    }

    /// <inheritdoc />
    public McpToolAdvertisementResponse ListTools()
    {
        var capabilities = _tenant.Entitlement?.EffectiveCapabilities ?? new HashSet<string>(StringComparer.Ordinal);
        return new McpToolAdvertisementResponse
        {
            Tools = _advertiser.GetEntitledTools(capabilities).ToList(),
            Tier = _tenant.SubscriptionTier ?? "free",
        };
    }

    /// <inheritdoc />
    public async Task<Result<McpGenerateMessageResult>> GenerateMessageAsync(McpGenerateMessageArgs args)
    {
        var options = GenerationDeterminism.ResolveRun(new GenerationOptions
        {
            Seed = args.Seed,
            Hl7Version = args.Hl7Version ?? "2.3",
            Hl7VersionExplicit = args.Hl7Version != null,
        });

        var result = await _generation.GenerateSyntheticDataAsync(args.Standard, args.MessageType, args.Count, options);
        return result.IsSuccess
            ? Result<McpGenerateMessageResult>.Success(new McpGenerateMessageResult(result.Value, options.Seed!.Value))
            : Result<McpGenerateMessageResult>.Failure(result.Error);
    }

    /// <inheritdoc />
    public async Task<Result<McpValidateMessageResult>> ValidateMessageAsync(McpValidateMessageArgs args, CancellationToken ct = default)
    {
        var mode = ValidationMode.Conformance;
        if (!string.IsNullOrWhiteSpace(args.Mode) && !Enum.TryParse(args.Mode, ignoreCase: true, out mode))
            return Result<McpValidateMessageResult>.Failure(Error.Create("INVALID_PARAMETER", $"Unknown validation mode '{args.Mode}'."));

        var result = await _validation.ValidateAsync(args.Message, args.Standard, args.VendorProfile, mode, ct);
        if (result.IsFailure)
            return Result<McpValidateMessageResult>.Failure(result.Error);

        var validation = result.Value;
        return Result<McpValidateMessageResult>.Success(new McpValidateMessageResult(
            validation.IsValid,
            validation.ErrorCount,
            validation.WarningCount,
            validation.Issues.Select(i => new McpValidationIssue(i.Severity.ToString(), i.Location, i.Message, i.RuleId)).ToList()));
    }

    /// <inheritdoc />
    public async Task<Result<McpDeidentifyMessageResult>> DeidentifyMessageAsync(McpDeidentifyMessageArgs args, CancellationToken ct = default)
    {
        var options = new DeIdentificationOptions
        {
            Salt = args.Salt,
            DateShift = args.DateShiftDays is { } days ? TimeSpan.FromDays(days) : null,
            PreserveRelationships = true,
        };

        var result = await _deIdentification.DeIdentifyMessagesAsync([args.Message], options, ct);
        if (result.IsFailure)
            return Result<McpDeidentifyMessageResult>.Failure(result.Error);

        var stats = result.Value.Statistics;
        return Result<McpDeidentifyMessageResult>.Success(new McpDeidentifyMessageResult(
            result.Value.DeIdentifiedMessages.FirstOrDefault() ?? string.Empty,
            stats.FieldsModified,
            stats.DatesShifted,
            stats.TotalIdentifiersProcessed));
    }
}
