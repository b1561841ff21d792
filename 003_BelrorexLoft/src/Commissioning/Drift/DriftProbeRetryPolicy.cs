namespace Belrorex.Loft.Commissioning.Drift;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Retries a probe whose attempt did not succeed, waiting a doubling, capped delay between
/// attempts.
/// </summary>
public sealed class DriftProbeRetryPolicy
{
    /// <summary>Three attempts by default.</summary>
    public const int DefaultMaxAttempts = 3;

    /// <summary>The wait before the second attempt; it doubles from there.</summary>
    public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(2);

    /// <summary>The delay stops doubling here.</summary>
    public static readonly TimeSpan DefaultMaximumDelay = TimeSpan.FromSeconds(15);

    private readonly int _maxAttempts;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _maximumDelay;

    public DriftProbeRetryPolicy(int maxAttempts = DefaultMaxAttempts, TimeSpan? initialDelay = null, TimeSpan? maximumDelay = null)
    {
        // With zero attempts the loop would never run and the default of T would be returned as if
        // it were a result.
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts), maxAttempts, "A probe makes at least one attempt.");
        }

        _maxAttempts = maxAttempts;
        _initialDelay = initialDelay ?? DefaultInitialDelay;
        _maximumDelay = maximumDelay ?? DefaultMaximumDelay;
    }

    public int MaxAttempts => _maxAttempts;

    /// <summary>The wait before a 1-based attempt: nothing before the first, then 2s, 4s… capped.</summary>
    public TimeSpan DelayBefore(int attempt)
    {
        if (attempt <= 1)
        {
            return TimeSpan.Zero;
        }

        // Attempt 2 waits the initial delay. With the defaults that gives 2s, 4s, 8s, then 15s
        // from attempt 5 on.
        var wanted = _initialDelay * Math.Pow(2, attempt - 2);
        return wanted > _maximumDelay ? _maximumDelay : wanted;
    }

    /// <summary>
    /// Runs the attempt until <paramref name="succeeded"/> is satisfied or the attempts run out,
    /// returning whatever the last attempt produced.
    /// </summary>
    /// <param name="attempt">Receives the 1-based attempt number.</param>
    public async Task<T> ExecuteAsync<T>(
        Func<int, CancellationToken, Task<T>> attempt,
        Func<T, bool> succeeded,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        ArgumentNullException.ThrowIfNull(succeeded);

        // The delay is injectable so callers can skip real waiting. The default honours
        // cancellation by throwing.
        delay ??= (wait, token) => Task.Delay(wait, token);

        // This is never returned unset, because the constructor guarantees at least one attempt.
        T last = default!;
        for (var number = 1; number <= _maxAttempts; number++)
        {
            if (number > 1)
            {
                // No wait comes before the first attempt, and none after the last failure. The
                // caller gets the failed result at once.
                await delay(DelayBefore(number), cancellationToken).ConfigureAwait(false);
            }

            last = await attempt(number, cancellationToken).ConfigureAwait(false);
            if (succeeded(last))
            {
                return last;
            }
        }

        // Running out of attempts does not throw. The caller has to check the result with its own
        // success test.
        return last;
    }
}
