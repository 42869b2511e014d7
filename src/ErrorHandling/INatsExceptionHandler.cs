/*
 * Contract that may turn an exception and its context into a BaseError, or return null.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.ErrorHandling;

public interface INatsExceptionHandler
{
    BaseError? TryHandle(Exception exception, NatsExceptionContext context);
}
