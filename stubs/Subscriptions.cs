// Stand-in for the maker's Elladex.Nats.Subscriptions, which can't be had: the handler is picked by the
// `type` header, runs in a DI scope unless scoped is false, and a throw is logged while the subscription
// goes on.
using System.Collections.Concurrent;
using System.Text.Json;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;

namespace Elladex.Nats.Subscriptions;

public interface INatsSubscription
{
    INatsSubscription AddResponder<TRequest, TResponse>(
        Func<BaseMessage<TRequest>, string, IServiceProvider, CancellationToken, Task<BaseResponseSlim<TResponse>>>
            responder, bool scoped);

    INatsSubscription AddListener<T>(Func<BaseMessage<T>, string, IServiceProvider, CancellationToken, Task> listener,
        bool? scoped);
}

public interface IJetStreamSubscription
{
    IJetStreamSubscription AddListener<T>(
        Func<BaseMessage<T>, IServiceProvider, CancellationToken, Task<HandleResult>> listener, bool? scoped);
}

internal abstract class Handlers<TResult>(IServiceProvider services, ILogger logger, TResult failed)
{
    private readonly ConcurrentDictionary<string, Func<NatsHeaders?, byte[]?, string, Task<TResult>>> _handlers = new();

    protected void Add<T>(Func<BaseMessage<T>, string, IServiceProvider, CancellationToken, Task<TResult>> handler,
        bool? scoped) =>
        _handlers[typeof(T).Name] = async (headers, data, subject) =>
        {
            var message = NssClient.Decode<T>(headers, data);
            if (scoped == false) return await handler(message, subject, services, CancellationToken.None);

            await using var scope = services.CreateAsyncScope();
            return await handler(message, subject, scope.ServiceProvider, CancellationToken.None);
        };

    protected async Task<TResult> HandleAsync(string subject, NatsHeaders? headers, byte[]? data)
    {
        try
        {
            var type = headers is not null && headers.TryGetValue("type", out var value) ? value.ToString() : "";
            if (_handlers.TryGetValue(type, out var handler)) return await handler(headers, data, subject);
            logger.LogWarning("No handler on {Subject} for type {Type}", subject, type);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Handler on {Subject} failed", subject);
        }

        return failed;
    }
}

internal sealed class NatsSubscription(IServiceProvider services, ILogger logger)
    : Handlers<byte[]?>(services, logger, null), INatsSubscription
{
    public INatsSubscription AddResponder<TRequest, TResponse>(
        Func<BaseMessage<TRequest>, string, IServiceProvider, CancellationToken, Task<BaseResponseSlim<TResponse>>>
            responder, bool scoped)
    {
        Add<TRequest>(async (message, subject, sp, ct) =>
            JsonSerializer.SerializeToUtf8Bytes(await responder(message, subject, sp, ct), NssClient.Json), scoped);
        return this;
    }

    public INatsSubscription AddListener<T>(
        Func<BaseMessage<T>, string, IServiceProvider, CancellationToken, Task> listener, bool? scoped)
    {
        Add<T>(async (message, subject, sp, ct) =>
        {
            await listener(message, subject, sp, ct);
            return null;
        }, scoped);
        return this;
    }

    internal async Task HandleAsync(NatsMsg<byte[]> msg)
    {
        var reply = await HandleAsync(msg.Subject, msg.Headers, msg.Data);
        if (reply is not null) await msg.ReplyAsync(reply);
    }
}

internal sealed class JetStreamSubscription(IServiceProvider services, ILogger logger)
    : Handlers<HandleResult>(services, logger, HandleResult.Nak), IJetStreamSubscription
{
    public IJetStreamSubscription AddListener<T>(
        Func<BaseMessage<T>, IServiceProvider, CancellationToken, Task<HandleResult>> listener, bool? scoped)
    {
        Add<T>((message, _, sp, ct) => listener(message, sp, ct), scoped);
        return this;
    }

    internal async Task HandleAsync(INatsJSMsg<byte[]> msg)
    {
        var result = await HandleAsync(msg.Subject, msg.Headers, msg.Data);
        await (result switch
        {
            HandleResult.Ack => msg.AckAsync(),
            HandleResult.Term => msg.AckTerminateAsync(),
            _ => msg.NakAsync()
        });
    }
}
