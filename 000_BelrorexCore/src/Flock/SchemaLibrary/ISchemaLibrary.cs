using Belrorex.Core;

namespace Belrorex.Flock.SchemaLibrary;

/// <summary>Ready-made schemas to seed without a database of one's own to learn from.</summary>
public interface ISchemaLibrary
{
    /// <summary>Every schema in the library, by name.</summary>
    IReadOnlyList<LibrarySchemaInfo> ListSchemas();

    /// <summary>The DDL of the schema named <paramref name="name"/>, or a NOT_FOUND failure.</summary>
    Result<string> GetDdl(string name);
}
