/*
 * Contract for answering a typed request with the bare response object, without a response
 * wrapper.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services;

public interface INatsRequestHandler<TRequest, TResponse>
    where TRequest : class
    where TResponse : class
{
    Task<TResponse> HandleAsync(BaseMessage<TRequest> context, CancellationToken ct = default);
}
