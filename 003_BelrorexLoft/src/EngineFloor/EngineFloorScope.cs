using System.Text.RegularExpressions;

namespace Belrorex.Loft.EngineFloor;

public sealed record FloorRefusal(
    string Subject,
    FloorRefusalReason Reason,
    string Message);

/// <summary>
/// Admits and refuses engine-floor collection work. The floor watches ONE engine an operator
/// declared; the path positives are the paths the operator DECLARED, the signals are the closed
/// vocabulary below, and the process attributes are an allowlist. Nothing about what else is
/// running, mounted, or wired is enumerable from here, because nothing here was asked for it.
/// </summary>
public sealed class EngineFloorScope
{
    /// <summary>The spool, queue, and log paths the deployment declared, as path_label values.</summary>
    private readonly IReadOnlySet<string> _declaredPathLabels;

    public EngineFloorScope(IEnumerable<string>? declaredPathLabels = null)
    {
        _declaredPathLabels = new HashSet<string>(
            declaredPathLabels ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Process attributes that are refused by name: they carry credentials, operator-entered
    /// text, or enough to reconstruct the command. None of them is an ambiguity in the floor.
    /// </summary>
    private static readonly IReadOnlySet<string> RefusedProcessAttributes = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "arguments", "args", "argv", "command_line", "commandline", "cmdline", "command",
        "environment", "environment_variables", "env", "envp", "environ", "working_directory",
        "cwd", "executable_path", "image_path", "binary_path", "open_files", "file_descriptors",
        "loaded_modules", "modules", "threads", "owner_password", "run_as_password",
        "service_account_password"
    };

    /// <summary>The attributes the floor needs, and nothing more.</summary>
    private static readonly IReadOnlySet<string> AdmittedProcessAttributes = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "running", "uptime", "started_at", "restart_count", "service_name", "service_version"
    };

    /// <summary>
    /// Things an adapter's config may name that would turn the floor into host inventory.
    /// </summary>
    private static readonly IReadOnlySet<string> OutOfScopeCollections = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "process_table", "process_list", "process_explorer", "live_processes",
        "filesystem_scan", "all_mounts", "all_volumes", "disk_inventory",
        "container_metrics", "per_container", "container_inventory", "pod_metrics",
        "installed_packages", "network_connections", "socket_table", "port_scan"
    };

    /// <summary>Field names and value shapes the floor refuses on sight.</summary>
    private static readonly IReadOnlySet<string> SecretShapedFields = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwd", "secret", "token", "api_key", "apikey", "credential",
        "credentials", "authorization", "auth_header", "bearer", "private_key",
        "client_secret", "connection_string", "conn_str", "dsn", "keystore_password"
    };

    private static readonly Regex SecretShapedValue = new(
        @"(?i)((password|passwd|pwd|secret|token|api[_-]?key|client[_-]?secret)\s*[=:]|bearer\s|authorization:)",
        RegexOptions.Compiled);

    public IReadOnlyCollection<string> DeclaredPathLabels => _declaredPathLabels;

    /// <summary>
    /// A signal the floor understands. The vocabulary is closed and every member names the
    /// ambiguity it settles; a label outside it is a label nobody has decided to answer.
    /// </summary>
    public FloorScopeResult AdmitSignal(string signal, bool asPane = true)
    {
        var definition = FloorSignals.Find(signal ?? string.Empty);

        if (definition is null)
        {
            return FloorScopeResult.Refuse(
                signal ?? string.Empty,
                FloorRefusalReason.UnknownSignal,
                "Not in the engine-floor vocabulary. The vocabulary is closed and every member names the ambiguity it settles; adding a signal is a contract change, not a collector's decision.");
        }

        if (asPane && definition.Surface != FloorSignalSurface.Pane)
        {
            return FloorScopeResult.Refuse(
                definition.Signal,
                FloorRefusalReason.NotAPaneSignal,
                "This is a saturation flag. It may qualify an alert another signal raised; it may not be a pane or a named cause, because a saturated engine that is still delivering messages is not an incident.");
        }

        return FloorScopeResult.Admit();
    }

    /// <summary>A spool, queue, or log path the deployment DECLARED, by label only.</summary>
    public FloorScopeResult AdmitPath(FloorPathRole role, string pathLabel)
    {
        var refusals = new List<FloorRefusal>();
        var label = (pathLabel ?? string.Empty).Trim();

        if (!Enum.IsDefined(role))
        {
            refusals.Add(new FloorRefusal(
                label,
                FloorRefusalReason.PathRoleNotCollected,
                "Capacity is collected for spool, queue, and log paths only. Every other mount belongs to the platform team's monitor, and walking the filesystem to find them discloses the deployment's layout."));
        }

        if (label.Length == 0 || !_declaredPathLabels.Contains(label))
        {
            refusals.Add(new FloorRefusal(
                label,
                FloorRefusalReason.PathNotDeclared,
                "This path was not declared by the deployment. The floor reads the paths an operator named and no others; an undeclared path is refused even when its role looks right."));
        }

        if (LooksLikeAFilesystemPath(label))
        {
            refusals.Add(new FloorRefusal(
                "path_label",
                FloorRefusalReason.OutOfScopeCollection,
                "A path label is a dimension an operator chose, not a filesystem path. Passing the path itself would put deployment topology into a reading, which the collection contract refuses as a tag value for the same reason."));
        }

        return refusals.Count == 0
            ? FloorScopeResult.Admit()
            : FloorScopeResult.Refuse(refusals);
    }

    /// <summary>A process attribute the floor needs, and not a command line, an environment, or a credential.</summary>
    public FloorScopeResult AdmitProcessAttribute(string attribute)
    {
        var name = (attribute ?? string.Empty).Trim();

        if (RefusedProcessAttributes.Contains(name))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.ProcessAttributeRefused,
                "Refused by name. Command lines and environments carry connection strings, tokens, and paths, and no ambiguity in the floor needs them: a version comes from the engine's admin surface, not from argv.");
        }

        if (SecretShapedFields.Contains(name))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.SecretShaped,
                "Reads as a credential. The floor never needs a secret to know whether a process is running; an adapter that holds one to authenticate keeps it in the existing commission credential custody and out of every reading.");
        }

        if (!AdmittedProcessAttributes.Contains(name))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.ProcessAttributeRefused,
                "Not on the process allowlist. The floor reads running, uptime, started_at, restart_count, service_name, and service_version; an attribute nobody listed is refused rather than admitted by default.");
        }

        return FloorScopeResult.Admit();
    }

    /// <summary>An adapter config that asks the floor to collect something it does not collect.</summary>
    public FloorScopeResult AdmitCollectionKind(string kind)
    {
        var name = (kind ?? string.Empty).Trim();

        if (OutOfScopeCollections.Contains(name))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.OutOfScopeCollection,
                "The floor does not collect this. It watches the one engine an operator declared; enumerating what else runs, what else is mounted, or what else is containerized is a host-inventory capability nobody asked Loft for and a security review nobody wants.");
        }

        return FloorScopeResult.Admit();
    }

    /// <summary>A field name or value the floor will not carry, whatever the ambiguity.</summary>
    public FloorScopeResult AdmitValue(string fieldName, string? value)
    {
        var name = (fieldName ?? string.Empty).Trim();

        if (SecretShapedFields.Contains(name))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.SecretShaped,
                "This field name reads as a credential and is refused whatever it holds.");
        }

        if (!string.IsNullOrEmpty(value) && SecretShapedValue.IsMatch(value))
        {
            return FloorScopeResult.Refuse(
                name,
                FloorRefusalReason.SecretShaped,
                "The value carries a credential assignment. Refused without quoting it: reporting a secret leak by logging the secret defeats the refusal.");
        }

        return FloorScopeResult.Admit();
    }

    private static bool LooksLikeAFilesystemPath(string label)
    {
        return label.Contains('/') || label.Contains('\\') || (label.Length > 1 && label[1] == ':');
    }
}
