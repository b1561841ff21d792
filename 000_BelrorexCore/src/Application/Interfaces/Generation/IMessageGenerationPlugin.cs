using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Generation;

/// <summary>Generates the synthetic messages of one standard.</summary>
public interface IMessageGenerationPlugin
{
    /// <summary>The standard's short name, e.g. <c>hl7</c>.</summary>
    string StandardName { get; }

    /// <summary>The message types the plugin can generate, e.g. <c>ADT^A01</c>.</summary>
    IReadOnlyList<string> GetSupportedMessageTypes();

    /// <summary>Generates <paramref name="count"/> messages of <paramref name="messageType"/>.</summary>
    Result<IReadOnlyList<string>> Generate(string messageType, int count, GenerationOptions options);
}
