namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// A measured value, or a first-class admission that it wasn't measured: "unmeasured" is
/// <c>Observed.Unobserved</c>, not a 0 and not a guessed default.
/// </summary>
/// <remarks>
/// Every field a render site may show as a number/label is an <see cref="Observed{T}"/>
/// of something, never a bare <c>int</c>/<c>float</c>/<c>long</c> with a sentinel.
/// </remarks>
public readonly record struct Observed<T> : IEquatable<Observed<T>>
{
    /// <summary>
    /// A default(Observed&lt;T&gt;) leaves this false and the reason null, which sets an
    /// uninitialised field apart from None, since None carries NotYetCollected.
    /// </summary>
    private readonly bool _hasValue;
    private readonly T _value;
    private readonly UnobservedReason? _reason;

    /// <summary>
    /// Private, so instances come only from Of, Unobserved or default. Record equality compares all
    /// three fields, so two Unobserved values with different reasons are unequal.
    /// </summary>
    private Observed(bool hasValue, T value, UnobservedReason? reason)
    {
        _hasValue = hasValue;
        _value = value;
        _reason = reason;
    }

    /// <summary><c>true</c> if a value was actually observed (<see cref="Of"/>); <c>false</c> for an
    /// explicit non-observation (<see cref="Unobserved"/>) or a <c>default(Observed&lt;T&gt;)</c> that was
    /// never initialised (no <see cref="Reason"/> either, in that case).</summary>
    public bool HasValue => _hasValue;

    /// <summary>The observed value. Only meaningful when <see cref="HasValue"/> is <c>true</c>;
    /// <c>default</c> otherwise.</summary>
    public T RawValue => _value;

    /// <summary>The <see cref="UnobservedReason"/> a probe couldn't be read; <c>null</c> when a value
    /// was observed.</summary>
    public UnobservedReason? Reason => _reason;

    /// <summary>The observed value; throws <see cref="InvalidOperationException"/> for an observation that
    /// was never actually taken. Prefer <see cref="ValueOr"/> for routine absence.</summary>
    public T Value =>
        HasValue
            ? RawValue
            : throw new InvalidOperationException(
                $"No value was observed ({Reason}). Check HasValue, or use ValueOr, before reading.");

    /// <summary>An actually-measured value.</summary>
    public static Observed<T> Of(T value) => new(hasValue: true, value, reason: null);

    /// <summary>An explicit admission of not knowing, with the reason.</summary>
    public static Observed<T> Unobserved(UnobservedReason reason) => new(hasValue: false, value: default!, reason);

    /// <summary><c>Unobserved(UnobservedReason.NotYetCollected)</c>: the state before the first poll
    /// has landed.</summary>
    public static Observed<T> None => Unobserved(UnobservedReason.NotYetCollected);

    /// <summary>The observed value, or <paramref name="fallback"/> when nothing was observed.</summary>
    public T ValueOr(T fallback) => HasValue ? RawValue : fallback;

    /// <summary>
    /// Replaces the record's printed member list so that ToString never reads Value on an empty
    /// observation.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("HasValue = ").Append(HasValue);
        builder.Append(", RawValue = ").Append(RawValue);
        builder.Append(", Reason = ").Append(Reason);
        // Value throws when nothing was observed, so without this guard ToString would throw for
        // Unobserved and default instances.
        if (HasValue)
            builder.Append(", Value = ").Append(Value);
        return true;
    }
}
