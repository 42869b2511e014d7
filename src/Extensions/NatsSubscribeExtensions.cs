using Microsoft.Extensions.DependencyInjection;
using Elladex.Messaging.Services.ErrorHandling;
using Elladex.Nats.Models;
using Elladex.Nats.Subscriptions;

namespace Elladex.Messaging.Services.Extensions;

public static class NatsSubscribeExtensions
{
    /// <summary>
    /// Добавляет только обработчик запросов TRequest -> TResponse
    /// </summary>
    /// <param name="subscription"></param>
    /// <param name="scoped"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TResponse"></typeparam>
    /// <returns></returns>
    public static INatsSubscription AddRequestHandler<TRequest, TResponse>(this INatsSubscription subscription,
        bool scoped = true) where TRequest : class where TResponse : class
    {
        // The try covers handler resolution, handling and building the response. A
        // MessageHandlerNotFoundException from a missing registration is caught here too.
        return subscription.AddResponder<TRequest, TResponse>(async (message, _, sp, token) =>
        {
            try
            {
                var res = await sp.HandleRequestAsync<TRequest, TResponse>(message, token).ConfigureAwait(false);

                return message.ToResponse<TRequest, TResponse>(res);
            }
            catch (Exception e)
            {
                // Делегируем маппинг внешнему провайдеру; если он не зарегистрирован — пробрасываем исключение.
                var mapper = sp.GetService<INatsExceptionMapper>();
                // Without a registered mapper, the original exception escapes to the subscription,
                // and throw; keeps its stack trace.
                if (mapper is null) throw;

                // The mapper gets the message type and saga, so the error reply can be tied to the
                // incoming request.
                var natsError = mapper.Map(e, new NatsExceptionContext(message.MessageType, message.Saga));
                return message.ToErrorResponse<TRequest, TResponse>(natsError);
            }
        }, scoped);
    }

    /// <summary>
    /// Добавить только обработчик запросов TRequest -> TResponse(Complete/NotComplete)
    /// </summary>
    /// <param name="subscription"></param>
    /// <param name="scoped"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TResponse"></typeparam>
    /// <returns></returns>
    public static INatsSubscription AddCompleteRequestHandler<TRequest, TResponse>(this INatsSubscription subscription,
        bool scoped = true) where TRequest : class where TResponse : class
    {
        // Unlike AddRequestHandler, no exception mapping happens here. A missing handler or a
        // handler failure propagates out of the responder.
        return subscription.AddResponder<TRequest, TResponse>(
            (message, _, sp, token) => sp.HandleCompleteRequestAsync<TRequest, TResponse>(message, token), scoped);
    }

    /// <summary>
    /// Добавить мидлву JetStream с типом обработки TRequest
    /// </summary>
    /// <param name="subscription"></param>
    /// <param name="scoped"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static IJetStreamSubscription AddJetStreamListener<TRequest>(this IJetStreamSubscription subscription,
        bool? scoped = null)
        where TRequest : class
    {
        return subscription.AddListener<TRequest>(async (message, sp, ct) =>
        {
            // The tracker is optional. The null tracker keeps the same code path when none is
            // registered.
            var tracker = sp.GetService<IMessageProcessingTracker>() ?? NullMessageProcessingTracker.Instance;
            // The scope opens before the handler is resolved and is disposed after HandleAsync
            // completes or throws. message.Saga must not be null here.
            using var processingScope = tracker.BeginProcessing(message.Saga.EventId, typeof(TRequest));

            // A missing registration throws InvalidOperationException here, not
            // MessageHandlerNotFoundException.
            var handler = sp.GetRequiredService<IJetStreamHandler<TRequest>>();
            return await handler.HandleAsync(message, ct);
        }, scoped);
    }

    /// <summary>
    /// Добавить мидлву NATS с типом обработки TRequest
    /// </summary>
    /// <param name="subscription"></param>
    /// <param name="scoped"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static INatsSubscription AddNatsListener<TRequest>(this INatsSubscription subscription,
        bool? scoped = null)
        where TRequest : class
    {
        return subscription.AddListener<TRequest>(async (message, _, sp, ct) =>
        {
            var tracker = sp.GetService<IMessageProcessingTracker>() ?? NullMessageProcessingTracker.Instance;
            // Same tracking rules as the JetStream listener. The scope covers both resolution and
            // handling.
            using var processingScope = tracker.BeginProcessing(message.Saga.EventId, typeof(TRequest));

            var handler = sp.GetRequiredService<INatsHandler<TRequest>>();
            await handler.HandleAsync(message, ct);
        }, scoped);
    }
}
