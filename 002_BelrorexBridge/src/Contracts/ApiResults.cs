using Microsoft.AspNetCore.Http;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Error results in the <see cref="ApiResponse{T}"/> envelope: Success false and an
/// <see cref="ApiError"/> carrying a machine-readable code and a message.
/// </summary>
public static class ApiResults
{
    /// <summary>400 Bad Request with the given error code.</summary>
    public static IResult BadRequest(string code, string message) =>
        Results.BadRequest(ApiResponse<object>.Fail(code, message));

    /// <summary>200 OK with the result's value, or 400 Bad Request with the failure's code and message.</summary>
    public static IResult FromResult<T>(Belrorex.Core.Result<T> result) =>
        result.IsSuccess
            ? Results.Ok(ApiResponse<T>.Ok(result.Value))
            : BadRequest(result.Error.Code, result.Error.Message);

    /// <summary>404 Not Found with the code NOT_FOUND.</summary>
    public static IResult NotFound(string message) => NotFound("NOT_FOUND", message);

    /// <summary>404 Not Found with the given error code.</summary>
    public static IResult NotFound(string code, string message) =>
        Results.NotFound(ApiResponse<object>.Fail(code, message));

    /// <summary>402 Payment Required with the code SUBSCRIPTION_REQUIRED.</summary>
    public static IResult SubscriptionRequired(string message) =>
        Results.Json(ApiResponse<object>.Fail("SUBSCRIPTION_REQUIRED", message),
            statusCode: StatusCodes.Status402PaymentRequired);

    /// <summary>429 Too Many Requests with the code THROTTLED; the throttle details travel as the data.</summary>
    public static IResult Throttled(string message, ThrottleInfo info) =>
        Results.Json(new ApiResponse<ThrottleInfo>
        {
            Success = false,
            Data = info,
            Error = new ApiError { Code = "THROTTLED", Message = message },
        }, statusCode: StatusCodes.Status429TooManyRequests);
}
