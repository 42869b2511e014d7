/*
 * Contract for handling one typed message with no result beyond task completion.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services;

public interface INatsHandler<TMessage>
    where TMessage : class
{
    Task HandleAsync(BaseMessage<TMessage> context, CancellationToken ct = default);
}
