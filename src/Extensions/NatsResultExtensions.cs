using FluentResults;

namespace Elladex.Messaging.Services.Extensions;

/// <summary>
/// Helpers для разбора результатов обработки сообщений/saga-шагов.
/// Позволяют получить типизированный `NatsError` без ручного `result.Errors.FirstOrDefault() as NatsError ?? new NatsError(...)`.
/// </summary>
public static class NatsResultExtensions
{
    /// <summary>
    /// Возвращает первую ошибку `NatsError` из `Result`, либо null если её нет/safe cast невозможен.
    /// </summary>
    public static NatsError? GetNatsError(this ResultBase result)
    {
        if (result.IsSuccess) return null;
        // Returns the first NatsError in the list and skips any other error types before it. Later
        // NatsErrors are ignored.
        foreach (var error in result.Errors)
            if (error is NatsError nats)
                return nats;
        return null;
    }

    /// <summary>
    /// `NatsError.ErrorType` первой (NatsError) ошибки либо null.
    /// </summary>
    public static string? GetErrorType(this ResultBase result)
    {
        return result.GetNatsError()?.ErrorType;
    }

    /// <summary>
    /// Проверка, что в результате есть NatsError с конкретным ErrorType.
    /// </summary>
    public static bool HasErrorType(this ResultBase result, string errorType)
    {
        // The comparison is ordinal and case-sensitive. If there is no NatsError, the type is
        // null, which matches only a null errorType.
        return string.Equals(result.GetErrorType(), errorType, StringComparison.Ordinal);
    }

    /// <summary>
    /// True если ошибка обозначает отмену (NatsError.IsCancellation).
    /// </summary>
    public static bool IsCancellation(this ResultBase result)
    {
        // A failure without a NatsError counts as not cancelled.
        return result.GetNatsError()?.IsCancellation ?? false;
    }
}
