namespace Belrorex.Flock.Core.Defs;

/// <summary>
/// One entry of a schema listing snapshot, as the Bridge's schema store lists its circuits.
/// </summary>
public interface ISchemaListing
{
}
