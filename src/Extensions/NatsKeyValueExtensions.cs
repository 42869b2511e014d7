using Elladex.Nats;

namespace Elladex.Messaging.Services.Extensions;

/// <summary>
/// Overloads that take a KvBucket instead of a raw bucket name. Each forwards bucket.Bucket and the
/// other arguments unchanged to the INssClient overload that takes a string bucket.
/// </summary>
public static class NatsKeyValueExtensions
{
    /// <summary>
    /// Запись значения по ключу в `KvBucket`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="bucket"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static Task PublishKeyValueAsync<TRequest>(this INssClient client, KvBucket bucket, string key,
        TRequest value, CancellationToken ct) where TRequest : class
    {
        // The key and value go through as given. Any rules for null or empty keys come from the
        // client overload, not from this method.
        return client.PublishKeyValueAsync<TRequest>(bucket.Bucket, key, value, ct);
    }

    /// <summary>
    /// Запись набора значений в `KvBucket`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="bucket"></param>
    /// <param name="values"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TRequest"></typeparam>
    /// <returns></returns>
    public static Task PublishKeyValuesAsync<TRequest>(this INssClient client, KvBucket bucket,
        Dictionary<string, TRequest> values, CancellationToken ct) where TRequest : class
    {
        // The dictionary is passed through whole. Its keys are the entry keys, and an empty
        // dictionary is forwarded as is.
        return client.PublishKeyValuesAsync<TRequest>(bucket.Bucket, values, ct);
    }

    /// <summary>
    /// Удаление значения по ключу из `KvBucket`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="bucket"></param>
    /// <param name="key"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public static Task DeleteKeyValueAsync(this INssClient client, KvBucket bucket, string key, CancellationToken ct)
    {
        return client.DeleteKeyValueAsync(bucket.Bucket, key, ct);
    }

    /// <summary>
    /// Получение значения по ключу из `KvBucket`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="bucket"></param>
    /// <param name="key"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TEntry"></typeparam>
    /// <returns></returns>
    public static ValueTask<TEntry> GetValueAsync<TEntry>(this INssClient client, KvBucket bucket, string key,
        CancellationToken ct)
    {
        // This returns the client's ValueTask directly. Callers should await it only once.
        return client.GetValueAsync<TEntry>(bucket.Bucket, key, ct);
    }

    /// <summary>
    /// Получение всех значений из `KvBucket`
    /// </summary>
    /// <param name="client"></param>
    /// <param name="bucket"></param>
    /// <param name="ct"></param>
    /// <typeparam name="TEntry"></typeparam>
    /// <returns></returns>
    public static IAsyncEnumerable<TEntry> GetValuesAsync<TEntry>(this INssClient client, KvBucket bucket,
        CancellationToken ct)
    {
        // The sequence is returned as the client produced it. The token goes in here, not through
        // WithCancellation.
        return client.GetValuesAsync<TEntry>(bucket.Bucket, ct);
    }
}
