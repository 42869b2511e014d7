using FluentResults;

namespace Elladex.Messaging.Services;

/// <summary>
/// Ошибка обработки сообщения с машиночитаемым типом.
/// </summary>
public class NatsError : Error
{
    public NatsError(string message, string errorType) : base(message)
    {
        ErrorType = errorType;
    }

    public string ErrorType { get; }

    /// <summary>
    /// True, если ошибка обозначает отмену.
    /// </summary>
    public bool IsCancellation { get; init; }
}
