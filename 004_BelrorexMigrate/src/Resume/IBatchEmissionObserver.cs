namespace Belrorex.Migrate.Resume;

/// <summary>Told of every resource the pipeline emits, by source view.</summary>
public interface IBatchEmissionObserver
{
    /// <summary>One resource from <paramref name="sourceView"/> was emitted.</summary>
    void OnResourceEmitted(string sourceView);
}
