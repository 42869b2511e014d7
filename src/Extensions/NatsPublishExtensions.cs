using Elladex.Nats;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.Extensions;

/// <summary>
/// Overloads that take a NatsSubject and pass subject.Subject to the client overload that takes a
/// string subject.
/// </summary>
public static class NatsPublishExtensions
{
    /// <summary>
    /// Публикация и ожидание ответа c `NatsSubject`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="subject"></param>
    /// <param name="request"></param>
    /// <param name="saga"></param>
    /// <param name="ct"></param>
    /// <param name="gzip"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static Task PublishAsync<TRequest>(this INssClient client, NatsSubject subject, TRequest request,
        SagaModel? saga, CancellationToken ct = default, bool gzip = false) where TRequest : class
    {
        // The saga may be null. It is forwarded as is, along with the gzip flag and the token.
        return client.PublishAsync(subject.Subject, request, saga, ct, gzip);
    }

    /// <summary>
    /// Публикация и ожидание ответа c `NatsSubject`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="subject"></param>
    /// <param name="request"></param>
    /// <param name="ct"></param>
    /// <param name="gzip"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static Task PublishAsync<TRequest>(this INssClient client, NatsSubject subject, TRequest request,
        CancellationToken ct = default, bool gzip = false) where TRequest : class
    {
        // Calls the client overload that has no saga parameter, instead of passing a null saga.
        return client.PublishAsync(subject.Subject, request, ct, gzip);
    }
}
