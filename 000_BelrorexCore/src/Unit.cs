namespace Belrorex.Core;

/// <summary>The single value of a result that carries no data, as in <c>Result&lt;Unit&gt;</c>.</summary>
public readonly record struct Unit
{
    public static readonly Unit Instance = default;
}
