// Stand-in for the maker's Elladex.Nats registration and client surface, which can't be had: only what
// this project calls, handed on to NATS.Net (see NssClient).
using Elladex.Nats.Models;
using Elladex.Nats.Plugins;
using Elladex.Nats.Subscriptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.Nats
{
    public record KvBucket(string Bucket);

    public record NatsSubject(string Subject);

    public class NatsOptions
    {
        public string Url { get; set; } = "nats://localhost:4222";
    }

    public interface INssClient
    {
        Task PublishAsync<TRequest>(string subject, TRequest request, SagaModel? saga, CancellationToken ct = default,
            bool gzip = false);

        Task PublishAsync<TRequest>(string subject, TRequest request, CancellationToken ct = default, bool gzip = false);

        Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
            SagaModel? saga, CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null);

        Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(string subject, TRequest request,
            CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null);

        Task PublishKeyValueAsync<TRequest>(string bucket, string key, TRequest value, CancellationToken ct = default);

        Task PublishKeyValuesAsync<TRequest>(string bucket, Dictionary<string, TRequest> values,
            CancellationToken ct = default);

        Task DeleteKeyValueAsync(string bucket, string key, CancellationToken ct = default);

        ValueTask<TEntry> GetValueAsync<TEntry>(string bucket, string key, CancellationToken ct = default);

        IAsyncEnumerable<TEntry> GetValuesAsync<TEntry>(string bucket, CancellationToken ct = default);

        Task<INatsSubscription> SubscribeAsync(string subject, CancellationToken ct = default);

        Task<IJetStreamSubscription> SubscribeJetStreamAsync(string stream, string subject,
            CancellationToken ct = default);
    }

    public static class NatsServiceCollectionExtensions
    {
        public static NatsPluginsBuilder UseNatsMessaging(this IServiceCollection services,
            IConfiguration configuration) =>
            services.UseNatsMessaging(configuration.GetSection("Nats").Get<NatsOptions>() ?? new NatsOptions());

        public static NatsPluginsBuilder UseNatsMessaging(this IServiceCollection services, NatsOptions options)
        {
            services.AddSingleton(options);
            services.AddSingleton<INssClient>(sp => new NssClient(options, sp));
            return new NatsPluginsBuilder(services);
        }
    }
}

namespace Elladex.Nats.Plugins
{
    public record NatsPluginsBuilder(IServiceCollection Services);
}
