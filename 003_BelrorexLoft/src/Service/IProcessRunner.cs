/*
 * Contract for running an external program with a list of arguments, optionally elevated.
 */
namespace Belrorex.Loft.Service;

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, bool elevated, CancellationToken cancellationToken);
}
