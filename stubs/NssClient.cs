// Stand-in for the maker's Elladex.Nats client, which can't be had: the members this project calls, handed
// on to NATS.Net against a real nats-server. Body: JSON of BaseMessage<T>; header `type` names T;
// `Content-Encoding: gzip` marks a compressed body.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Elladex.Nats.Models;
using Elladex.Nats.Subscriptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NATS.Client.Core;
using NATS.Client.JetStream.Models;
using NATS.Client.KeyValueStore;
using NATS.Net;

namespace Elladex.Nats;

public sealed class NssClient(NatsOptions options, IServiceProvider services) : INssClient, IAsyncDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly NatsConnection _connection = new(new NatsOpts { Url = options.Url });
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<string, INatsKVStore> _stores = new();

    private readonly ILogger _logger = services.GetService<ILoggerFactory>()?.CreateLogger<NssClient>() ??
                                       NullLogger<NssClient>.Instance;

    public Task PublishAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default,
        bool gzip = false) => PublishAsync(subject, request, null, ct, gzip);

    public async Task PublishAsync<TRequest>(string subject, TRequest request, SagaModel? saga,
        CancellationToken ct = default, bool gzip = false)
    {
        var (headers, body) = Encode(request, 1, saga, gzip);
        await _connection.PublishAsync(subject, body, headers, cancellationToken: ct);
    }

    public Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
        CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null) =>
        RequestReplyAsync<TRequest, TReply>(subject, request, null, ct, gzip, timeout);

    public async Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
        SagaModel? saga, CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null)
    {
        var (headers, body) = Encode(request, 2, saga, gzip);
        try
        {
            var reply = await _connection.RequestAsync<byte[], byte[]>(subject, body, headers,
                replyOpts: new NatsSubOpts { Timeout = timeout }, cancellationToken: ct);
            var response = JsonSerializer.Deserialize<BaseResponse<TReply>>(reply.Data, Json)!;
            response.ResponseResult = response.Error is null ? ResponseResult.Success : ResponseResult.Error;
            return response;
        }
        catch (NatsNoRespondersException)
        {
            return new BaseResponse<TReply> { ResponseResult = ResponseResult.NoResponders };
        }
    }

    public Task PublishKeyValueAsync<TRequest>(string bucket, string key, TRequest value,
        CancellationToken ct = default) =>
        PublishKeyValuesAsync(bucket, new Dictionary<string, TRequest> { [key] = value }, ct);

    public async Task PublishKeyValuesAsync<TRequest>(string bucket, Dictionary<string, TRequest> values,
        CancellationToken ct = default)
    {
        var store = await StoreAsync(bucket, ct);
        foreach (var (key, value) in values)
            await store.PutAsync(key, JsonSerializer.SerializeToUtf8Bytes(value, Json), cancellationToken: ct);
    }

    public async Task DeleteKeyValueAsync(string bucket, string key, CancellationToken ct = default) =>
        await (await StoreAsync(bucket, ct)).DeleteAsync(key, cancellationToken: ct);

    public async ValueTask<TEntry> GetValueAsync<TEntry>(string bucket, string key, CancellationToken ct = default) =>
        await GetValueAsync<TEntry>(await StoreAsync(bucket, ct), key, ct);

    public async IAsyncEnumerable<TEntry> GetValuesAsync<TEntry>(string bucket,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var store = await StoreAsync(bucket, ct);
        await foreach (var key in store.GetKeysAsync(cancellationToken: ct))
            yield return await GetValueAsync<TEntry>(store, key, ct);
    }

    public async Task<INatsSubscription> SubscribeAsync(string subject, CancellationToken ct = default)
    {
        var sub = await _connection.SubscribeCoreAsync<byte[]>(subject, cancellationToken: ct);
        // The server has the subscription once it answers the ping.
        await _connection.PingAsync(ct);
        var subscription = new NatsSubscription(services, _logger);
        _ = Task.Run(async () =>
        {
            await foreach (var msg in sub.Msgs.ReadAllAsync(_stop.Token)) await subscription.HandleAsync(msg);
        });
        return subscription;
    }

    public async Task<IJetStreamSubscription> SubscribeJetStreamAsync(string stream, string subject,
        CancellationToken ct = default)
    {
        var js = _connection.CreateJetStreamContext();
        await js.CreateOrUpdateStreamAsync(new StreamConfig(stream, [subject]), ct);
        var consumer = await js.CreateOrUpdateConsumerAsync(stream, new ConsumerConfig(stream), ct);
        var subscription = new JetStreamSubscription(services, _logger);
        _ = Task.Run(async () =>
        {
            await foreach (var msg in consumer.ConsumeAsync<byte[]>(cancellationToken: _stop.Token))
                await subscription.HandleAsync(msg);
        });
        return subscription;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _connection.DisposeAsync();
    }

    internal static BaseMessage<T> Decode<T>(NatsHeaders? headers, byte[]? data)
    {
        Stream stream = new MemoryStream(data ?? []);
        if (headers is not null && headers.TryGetValue("Content-Encoding", out var encoding) && encoding == "gzip")
            stream = new GZipStream(stream, CompressionMode.Decompress);
        using (stream) return JsonSerializer.Deserialize<BaseMessage<T>>(stream, Json)!;
    }

    private static (NatsHeaders, byte[]) Encode<T>(T data, int messageType, SagaModel? saga, bool gzip)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new BaseMessage<T>
        {
            MessageType = messageType, Saga = saga ?? new SagaModel(Guid.NewGuid().ToString(), Guid.NewGuid()),
            Data = data
        }, Json);
        var headers = new NatsHeaders { ["type"] = typeof(T).Name };
        if (!gzip) return (headers, body);

        headers["Content-Encoding"] = "gzip";
        using var packed = new MemoryStream();
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest)) zip.Write(body);
        return (headers, packed.ToArray());
    }

    // The bucket is created on its first use only; later calls reuse its store.
    private async Task<INatsKVStore> StoreAsync(string bucket, CancellationToken ct) =>
        _stores.TryGetValue(bucket, out var store)
            ? store
            : _stores[bucket] = await _connection.CreateKeyValueStoreContext()
                .CreateOrUpdateStoreAsync(new NatsKVConfig(bucket), ct);

    private static async ValueTask<TEntry> GetValueAsync<TEntry>(INatsKVStore store, string key,
        CancellationToken ct) =>
        JsonSerializer.Deserialize<TEntry>((await store.GetEntryAsync<byte[]>(key, cancellationToken: ct)).Value,
            Json)!;
}
