namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Validates <see cref="BelrorexTelemetryEvent"/> instances that claim to be
/// paid-value events against the governed contract. Non-paid events return
/// null (not this class's concern).
/// </summary>
public static class PaidValueEventValidator
{
    /// <summary>First validation failure, or null when the event conforms.</summary>
    public static string? Validate(BelrorexTelemetryEvent evt)
    {
        // Names outside the contract, including differently cased ones, get no validation at all.
        if (!PaidValueEventContract.TryGet(evt.Name, out var definition))
            return null;

        if (evt.EventId is null)
            return "paid-value eventId is required";
        if (evt.WorkspaceId is null)
            return "paid-value workspaceId is required";
        // A null OccurredAt also fails. Only a zero offset passes, so a correct instant expressed
        // as +02:00 is rejected unless it is converted with ToUniversalTime first.
        if (evt.OccurredAt is not { Offset: var offset } || offset != TimeSpan.Zero)
            return "paid-value occurredAt must be UTC";

        var properties = evt.Properties;
        if (properties is null)
            return "paid-value properties are required";

        // Missing required keys are reported before unknown keys or bad values.
        foreach (var (key, schema) in definition.Properties)
        {
            if (schema.Required && !properties.ContainsKey(key))
                return $"required paid-value property '{key}' is missing";
        }

        foreach (var (key, value) in properties)
        {
            if (!definition.Properties.TryGetValue(key, out var schema))
                return $"paid-value property '{key}' is not in the contract";
            // Number and Bool values fail here, and so does an Enum built from null.
            if (value.Kind != TelemetryPropertyKind.Enum || value.AsEnum is null)
                return $"paid-value property '{key}' must be an enum string";
            if (!schema.AllowedValues.Contains(value.AsEnum))
                return $"paid-value property '{key}' has an unknown enum value";
        }

        return null;
    }
}
