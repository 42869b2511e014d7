namespace Elladex.Messaging.Services.Extensions;

/// <summary>
/// Политика повтора request-reply при `ResponseResult.NoResponders`.
/// null / `None` = одна попытка (без повтора).
/// </summary>
public sealed record NatsRequestRetryOptions
{
    /// <summary>
    /// Всего попыток (>= 1). 3 = до двух повторов при NoResponders.
    /// </summary>
    public int MaxAttempts { get; init; } = 3;

    /// <summary>
    /// Пауза перед первым повтором.
    /// </summary>
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Множитель задержки между попытками.
    /// </summary>
    public double BackoffFactor { get; init; } = 2.0;

    /// <summary>
    /// Верхняя граница задержки между попытками.
    /// </summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Без повтора — одна попытка.
    /// </summary>
    public static readonly NatsRequestRetryOptions None = new() { MaxAttempts = 1 };

    /// <summary>
    /// Политика по умолчанию: до трёх попыток с нарастающей задержкой.
    /// </summary>
    public static readonly NatsRequestRetryOptions Default = new();
}
