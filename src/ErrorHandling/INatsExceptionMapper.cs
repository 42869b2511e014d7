/*
 * Contract that turns an exception and its context into a non-nullable BaseError.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.ErrorHandling;

public interface INatsExceptionMapper
{
    BaseError Map(Exception exception, NatsExceptionContext context);
}
