using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.ErrorHandling;

/// <summary>
/// Контекст маппинга исключения при обработке входящего NATS-запроса.
/// Передаётся обработчикам для получения типа сообщения и SAGA-тела (для логов/трейсинга).
/// </summary>
/// <param name="MessageType">Тип сообщения из входящего BaseMessage.</param>
/// <param name="Saga">SAGA-тело входящего сообщения (correlation/tracing).</param>
public readonly record struct NatsExceptionContext(int MessageType, SagaModel Saga);
