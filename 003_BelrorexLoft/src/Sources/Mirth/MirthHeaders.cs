/*
 * Holds the X-Requested-With header name as a shared constant for Mirth requests.
 */
namespace Belrorex.Loft.Sources.Mirth;

internal static class MirthHeaders
{
    public const string CsrfBypass = "X-Requested-With";
}
