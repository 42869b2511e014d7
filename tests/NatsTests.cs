/*
 * End-to-end tests against the fixture's server. Each test builds a generic host with the
 * messaging services and lets a delegate make its subscriptions on a subject unique to that test.
 * It then registers its handlers or doubles, starts the host and talks to it through the
 * container's INssClient. Request/reply, core and JetStream listeners and the key-value calls are
 * each checked by what actually travels through the server.
 */
using Elladex.Messaging.Services.ErrorHandling;
using Elladex.Messaging.Services.Extensions;
using Elladex.Nats;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NATS.Client.Core;
using NATS.Net;

namespace Elladex.Messaging.Services.Tests;

[Collection("nats")]
public class NatsTests(NatsServer server)
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own subject and never
    /// receives another test's messages on the shared server.
    /// </summary>
    private readonly string _subject = "tests." + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Wraps the test's subscribe delegate as an ISubscriptionService.
    /// </summary>
    private sealed class Subscriptions(INssClient client, Func<INssClient, Task> subscribe) : ISubscriptionService
    {
        public Task SubscribeAsync(CancellationToken ct) => subscribe(client);
    }

    private async Task<(IHost, INssClient)> StartAsync(Func<INssClient, Task> subscribe,
        Action<IServiceCollection> register, bool configurationForm = true)
    {
        var builder = Host.CreateApplicationBuilder();
        // A factory is needed because the container cannot supply the delegate.
        builder.Services.AddSingleton(sp => new Subscriptions(sp.GetRequiredService<INssClient>(), subscribe));
        // The configuration form sets the URL through the key Nats:Url and registers
        // ISubscriptionService here. The other form passes a NatsOptions and the Subscriptions
        // type to the overload instead. HostStart_SubscribesAndRequestIsAnswered runs both forms.
        if (configurationForm)
        {
            builder.Configuration["Nats:Url"] = server.Url;
            builder.Services.AddNatsMessagingServices(builder.Configuration);
            builder.Services.AddSingleton<ISubscriptionService>(sp => sp.GetRequiredService<Subscriptions>());
        }
        else
            builder.Services.AddNatsMessagingServices(new NatsOptions { Url = server.Url }, typeof(Subscriptions));

        // Test registrations come after the messaging ones; when a single service is resolved, the
        // Microsoft container returns the last registration.
        register(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return (host, host.Services.GetRequiredService<INssClient>());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HostStart_SubscribesAndRequestIsAnswered(bool configurationForm)
    {
        var (host, client) = await StartAsync(async c => (await c.SubscribeAsync(_subject)).AddRequestHandler<Ping, Pong>(),
            s => s.AddScoped<INatsRequestHandler<Ping, Pong>, Echo>(), configurationForm);
        using (host)
        {
            var reply = await client.RequestReplyAsync<Ping, Pong>(new NatsSubject(_subject), new Ping("hi"));

            Assert.Equal((ResponseResult.Success, "HI"), (reply.ResponseResult, reply.Data!.Text));
        }
    }

    [Fact]
    public async Task RequestHandler_ThrowAndMissingHandler_BecomeMappedErrors()
    {
        var (host, client) = await StartAsync(
            async c => (await c.SubscribeAsync(_subject)).AddRequestHandler<Ping, Pong>().AddRequestHandler<Pong, Pong>(),
            s => s.AddScoped<INatsRequestHandler<Ping, Pong>, Echo>().AddSingleton<INatsExceptionMapper, Mapper>());
        using (host)
        {
            var subject = new NatsSubject(_subject);
            // Echo throws ArgumentException("empty") for an empty Ping. Mapper prefixes the given
            // saga id and takes the exception's type name, giving ("saga-1: empty",
            // "ArgumentException").
            var thrown = await client.RequestReplyAsync<Ping, Pong>(subject, new Ping(""), new SagaModel("saga-1", Guid.NewGuid()));
            // Pong has a request handler on the subscription but no INatsRequestHandler<Pong,
            // Pong> in the container; the expected error type is "handler_not_found".
            var missing = await client.RequestReplyAsync<Pong, Pong>(subject, new Pong("x"));

            Assert.Equal(ResponseResult.Error, thrown.ResponseResult);
            Assert.Equal(new BaseError("saga-1: empty", nameof(ArgumentException)), thrown.Error);
            Assert.Equal((ResponseResult.Error, "handler_not_found"), (missing.ResponseResult, missing.Error!.ErrorType));
        }
    }

    [Fact]
    public async Task RequestHandler_WithoutMapper_SendsNoReply()
    {
        var (host, client) = await StartAsync(async c => (await c.SubscribeAsync(_subject)).AddRequestHandler<Ping, Pong>(),
            s => s.AddScoped<INatsRequestHandler<Ping, Pong>, Echo>());
        // The same throwing request, with no INatsExceptionMapper registered, is expected to get
        // no reply; the 500 ms timeout keeps that wait short.
        using (host)
            await Assert.ThrowsAsync<NatsNoReplyException>(() => client.RequestReplyAsync<Ping, Pong>(
                new NatsSubject(_subject), new Ping(""), timeout: TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task CompleteRequestHandler_OwnResponseIsTheReply()
    {
        var (host, client) = await StartAsync(
            async c => (await c.SubscribeAsync(_subject)).AddCompleteRequestHandler<Ping, Pong>(),
            s => s.AddScoped<INatsCompleteRequestHandler<Ping, Pong>, Echo>());
        using (host)
        {
            var data = await client.RequestReplyAsync<Ping, Pong>(new NatsSubject(_subject), new Ping("hi"));
            var error = await client.RequestReplyAsync<Ping, Pong>(new NatsSubject(_subject), new Ping(""));

            // "hi" coming back in lower case shows that the complete handler's own response was
            // sent, not the uppercasing HandleAsync. The empty case gives its own "validation"
            // error with no mapper registered.
            Assert.Equal((ResponseResult.Success, "hi"), (data.ResponseResult, data.Data!.Text));
            Assert.Equal((ResponseResult.Error, "validation"), (error.ResponseResult, error.Error!.ErrorType));
        }
    }

    [Fact]
    public async Task NatsListener_ReceivesPublishedMessages_InsideTrackerScope()
    {
        var recorder = new Recorder();
        var (host, client) = await StartAsync(async c => (await c.SubscribeAsync(_subject)).AddNatsListener<Ping>(),
            recorder.Register);
        using (host)
        {
            var saga = new SagaModel("saga-1", Guid.NewGuid());
            // The first message is gzip-compressed and carries a known saga. It is awaited before
            // the second is published, so the first three events belong to it alone.
            await client.PublishAsync(new NatsSubject(_subject), new Ping("zipped"), saga, gzip: true);
            var zipped = await recorder.NextAsync();
            await client.PublishAsync(new NatsSubject(_subject), new Ping("plain"));
            var plain = await recorder.NextAsync();

            Assert.Equal(("zipped", saga, 1), (zipped.Data.Text, zipped.Saga, zipped.MessageType));
            // The tracker scope opens with the saga's EventId and the Ping type, and the handler
            // runs inside it.
            Assert.Equal([$"begin {saga.EventId} Ping", "handle", "end"], recorder.Events.Take(3));
            Assert.Equal(("plain", 1), (plain.Data.Text, plain.MessageType));
            // The plain publish passed no saga, yet the message is expected to carry one with a
            // non-empty EventId.
            Assert.NotEqual(Guid.Empty, plain.Saga.EventId);
        }
    }

    [Fact]
    public async Task JetStreamListener_NakRedeliversAndAckEnds()
    {
        var recorder = new Recorder();
        var stream = "S" + Guid.NewGuid().ToString("N");
        var (host, client) = await StartAsync(
            async c => (await c.SubscribeJetStreamAsync(stream, _subject)).AddJetStreamListener<Ping>(), recorder.Register);
        using (host)
        {
            await client.PublishAsync(new NatsSubject(_subject), new Ping("js"));
            // Recorder answers Nak first and Ack second, so the same message arrives twice, as the
            // equal sagas show.
            var naked = await recorder.NextAsync();
            var acked = await recorder.NextAsync();

            Assert.Equal(naked.Saga, acked.Saga);
            Assert.Equal($"begin {naked.Saga.EventId} Ping", recorder.Events[0]);
            await using var nats = new NatsConnection(new NatsOpts { Url = server.Url });
            // The consumer is looked up under the stream's own name. Polling at most 50 times, 100
            // ms apart, waits for the Ack to reach the server before the final assert.
            var consumer = await nats.CreateJetStreamContext().GetConsumerAsync(stream, stream);
            for (var i = 0; consumer.Info.NumAckPending > 0 && i < 50; i++)
            {
                await Task.Delay(100);
                await consumer.RefreshAsync();
            }

            Assert.Equal(0, consumer.Info.NumAckPending);
        }
    }

    [Fact]
    public async Task RequestReply_WithoutListener_IsNoResponders()
    {
        var (host, client) = await StartAsync(_ => Task.CompletedTask, _ => { });
        using (host)
        {
            // Nothing subscribes on the subject, so even with retry the result is expected to be
            // NoResponders.
            var reply = await client.RequestReplyAsync<Ping, Pong>(new NatsSubject(_subject), new Ping("x"),
                retry: new NatsRequestRetryOptions { InitialDelay = TimeSpan.Zero });

            Assert.Equal(ResponseResult.NoResponders, reply.ResponseResult);
        }
    }

    [Fact]
    public async Task KeyValue_PutGetAndDelete_ByBucket()
    {
        var (host, client) = await StartAsync(_ => Task.CompletedTask, _ => { });
        using (host)
        {
            var bucket = new KvBucket("b" + Guid.NewGuid().ToString("N"));
            await client.PublishKeyValueAsync(bucket, "one", new Ping("1"), default);
            await client.PublishKeyValuesAsync(bucket, new Dictionary<string, Ping> { ["two"] = new("2"), ["three"] = new("3") },
                default);
            Assert.Equal(new Ping("1"), await client.GetValueAsync<Ping>(bucket, "one", default));
            await client.DeleteKeyValueAsync(bucket, "one", default);

            // After "one" is deleted, only the two batch-written keys remain; Order makes the
            // assert independent of the order keys are listed in.
            var values = await client.GetValuesAsync<Ping>(bucket, default).Select(p => p.Text).Order().ToListAsync();
            Assert.Equal(["2", "3"], values);
        }
    }
}
