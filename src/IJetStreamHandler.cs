/*
 * Contract for handling one typed message and reporting the outcome as a HandleResult.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services;

public interface IJetStreamHandler<TMessage>
    where TMessage : class
{
    Task<HandleResult> HandleAsync(BaseMessage<TMessage> context, CancellationToken ct = default);
}
