namespace Belrorex.Core;

/// <summary>
/// The outcome of an operation that returns no value: success, or failure with an <see cref="Core.Error"/>.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        IsSuccess = isSuccess;
        Error = error!;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>The error of a failed result; null when the result is a success.</summary>
    public Error Error { get; }

    public static Result Success() => new(true, null);

    public static Result Failure(Error error) => new(false, error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>A failure described only by a message (code <see cref="FailureCode"/>).</summary>
    public static Result Failure(string message) => Failure(Error.Create(FailureCode, message));

    /// <summary>A success carrying <paramref name="value"/>.</summary>
    public static Result<T> Success<T>(T value) => Result<T>.Success(value);

    /// <summary>A failure of a value-returning operation.</summary>
    public static Result<T> Failure<T>(Error error) => Result<T>.Failure(error);

    /// <summary>A failure of a value-returning operation, described only by a message (code <see cref="FailureCode"/>).</summary>
    public static Result<T> Failure<T>(string message) => Result<T>.Failure(Error.Create(FailureCode, message));

    /// <summary>The error code of failures created from a message alone.</summary>
    public const string FailureCode = "FAILURE";
}

/// <summary>
/// The outcome of an operation that returns a <typeparamref name="T"/> on success.
/// </summary>
public sealed class Result<T> : Result
{
    private readonly T _value;

    private Result(T value) : base(true, null) => _value = value;

    private Result(Error error) : base(false, error) => _value = default!;

    /// <summary>The value of a successful result.</summary>
    /// <exception cref="InvalidOperationException">The result is a failure.</exception>
    public T Value => IsSuccess ? _value : throw new InvalidOperationException($"A failed result has no value: {Error}");

    public static Result<T> Success(T value) => new(value);

    public static new Result<T> Failure(Error error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>A failure that carries only a message, under the code <see cref="FailureCode"/>.</summary>
    public static new Result<T> Failure(string message) => Failure(Error.Create(FailureCode, message));
}
