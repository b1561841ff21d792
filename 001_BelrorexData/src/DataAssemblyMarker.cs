/*
 * Gives callers this class's containing assembly and its simple name, both found through
 * reflection.
 */
namespace Belrorex.Data;

public static class DataAssemblyMarker
{
    /// <summary>
    /// Uses the fixed name when the reflected name is null.
    /// </summary>
    public static string AssemblyName => typeof(Belrorex.Data.DataAssemblyMarker).Assembly.GetName().Name ?? "Belrorex.Data";
    public static System.Reflection.Assembly DataAssembly => typeof(Belrorex.Data.DataAssemblyMarker).Assembly;
}
