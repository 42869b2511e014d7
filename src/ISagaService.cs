/*
 * Contract that produces a SagaModel used to continue a saga.
 */
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services;

public interface ISagaService
{
    SagaModel CreateContinueSaga();
}
