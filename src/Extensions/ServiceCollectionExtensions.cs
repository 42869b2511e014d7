using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Elladex.Messaging.Services.Exceptions;
using Elladex.Nats;
using Elladex.Nats.Models;
using Elladex.Nats.Plugins;

namespace Elladex.Messaging.Services.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Добавляет зависимости для сервиса механики NATS.
    /// Возвращает билдер для подключения плагинов NATS.
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    public static NatsPluginsBuilder AddNatsMessagingServices(this IServiceCollection services,
        IConfiguration configuration)
    {
        // Unlike the overload that takes options, this one registers no ISubscriptionService
        // itself.
        var builder = services.UseNatsMessaging(configuration);
        // AddHostedService adds the hosted service at most once per type, even if this method is
        // called twice.
        services.AddHostedService<SubscriptionStartHostedService>();

        return builder;
    }

    /// <summary>
    /// Добавляет зависимости для сервиса механики NATS
    /// </summary>
    /// <param name="services"></param>
    /// <param name="options"></param>
    /// <param name="subscriptionService"></param>
    public static NatsPluginsBuilder AddNatsMessagingServices(this IServiceCollection services, NatsOptions options,
        Type subscriptionService)
    {
        var builder = services.UseNatsMessaging(options);
        services.AddHostedService<SubscriptionStartHostedService>();
        // subscriptionService must itself be registered in the container and must implement
        // ISubscriptionService. Otherwise the first resolution fails in GetRequiredService or in
        // the cast.
        services.AddSingleton<ISubscriptionService>(sp =>
            (ISubscriptionService)sp.GetRequiredService(subscriptionService));

        return builder;
    }

    /// <summary>
    /// Обработать готовый ответ с типом TRequest -> TReply(Complete/NotComplete)
    /// </summary>
    /// <param name="sp"></param>
    /// <param name="message"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TReply"></typeparam>
    /// <returns></returns>
    /// <exception cref="MessageHandlerNotFoundException"></exception>
    public static Task<BaseResponseSlim<TReply>> HandleCompleteRequestAsync<TRequest, TReply>(this IServiceProvider sp,
        BaseMessage<TRequest> message, CancellationToken ct)
        where TRequest : class
        where TReply : class
    {
        // GetService plus an explicit throw turns a missing handler into
        // MessageHandlerNotFoundException, which carries the request type name. GetRequiredService
        // would throw InvalidOperationException instead.
        var handler = sp.GetService<INatsCompleteRequestHandler<TRequest, TReply>>();
        if (handler is null) throw new MessageHandlerNotFoundException(typeof(TRequest));

        // The task goes back unawaited, so handler exceptions reach the caller through it or
        // synchronously.
        return handler.HandleAsync(message, ct);
    }

    /// <summary>
    /// Обработать готовый ответ с типом TRequest -> TReply
    /// </summary>
    /// <param name="sp"></param>
    /// <param name="message"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TReply"></typeparam>
    /// <returns></returns>
    /// <exception cref="MessageHandlerNotFoundException"></exception>
    public static Task<TReply> HandleRequestAsync<TRequest, TReply>(this IServiceProvider sp,
        BaseMessage<TRequest> message, CancellationToken ct)
        where TRequest : class
        where TReply : class
    {
        var handler = sp.GetService<INatsRequestHandler<TRequest, TReply>>();
        // AddRequestHandler calls this inside its try, so this exception can be turned into an
        // error reply by INatsExceptionMapper.
        if (handler is null) throw new MessageHandlerNotFoundException(typeof(TRequest));

        return handler.HandleAsync(message, ct);
    }

    /// <summary>
    /// Обработать готовый ответ с типом TRequest
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="message"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TMessage"></typeparam>
    /// <returns></returns>
    /// <exception cref="MessageHandlerNotFoundException"></exception>
    public static Task HandleJetStreamMessageAsync<TMessage>(this IServiceProvider serviceProvider,
        BaseMessage<TMessage> message, CancellationToken ct)
        where TMessage : class
    {
        // AddJetStreamListener does not call this. It resolves its handler with
        // GetRequiredService.
        var handler = serviceProvider.GetService<IJetStreamHandler<TMessage>>();
        if (handler is null) throw new MessageHandlerNotFoundException(typeof(TMessage));

        return handler.HandleAsync(message, ct);
    }
}
