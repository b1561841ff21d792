/*
 * Enums for the platforms a service controller can target and for a service's install state.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Service;

internal enum ServiceControlPlatform
{
    Unsupported,
    Windows,
    Linux,
    MacOs
}

public enum ServiceInstallState
{
    NotInstalled,
    Stopped,
    Running
}
