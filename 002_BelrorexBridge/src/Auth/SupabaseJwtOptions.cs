namespace Belrorex.Bridge.Auth;

/// <summary>
/// Bound from the "Supabase" configuration section. Empty-string defaults mean missing settings
/// bind without error.
/// </summary>
public class SupabaseJwtOptions
{
    public const string SectionName = "Supabase";

    /// <summary>Supabase project URL (e.g. https://xxxx.supabase.co)</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Supabase anon (publishable) key for client-side operations.</summary>
    public string AnonKey { get; set; } = string.Empty;

    /// <summary>JWT secret used to verify Supabase-issued tokens.</summary>
    public string JwtSecret { get; set; } = string.Empty;
}
