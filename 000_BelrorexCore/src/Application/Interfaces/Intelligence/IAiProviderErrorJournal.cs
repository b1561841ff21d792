namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Remembers AI provider failures so health reads can show the last one.</summary>
public interface IAiProviderErrorJournal
{
    /// <summary>Records a failure of <paramref name="provider"/>.</summary>
    void Record(string provider, string message);
}
