/*
 * Holds the API key scheme name and the header that selects it.
 */
using Microsoft.AspNetCore.Authentication;

namespace Belrorex.Bridge.Auth;

public class ApiKeyAuthOptions : AuthenticationSchemeOptions
{
    public const string SchemeName = "ApiKey";
    public const string HeaderName = "X-API-Key";
}
