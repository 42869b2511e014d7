/*
 * Contract for answering a typed request with a BaseResponseSlim wrapper around the response,
 * rather than with a bare response.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services;

public interface INatsCompleteRequestHandler<TRequest, TResponse>
    where TRequest : class
    where TResponse : class
{
    Task<BaseResponseSlim<TResponse>> HandleAsync(BaseMessage<TRequest> context, CancellationToken ct = default);
}
