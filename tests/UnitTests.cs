/*
 * Unit tests check the messaging service layer from outside: handler dispatch through an
 * IServiceProvider, the retry loop of request-reply against a scripted client, the payload of a
 * tenant-frozen error, reading NATS errors out of FluentResults, and the event ids, levels and
 * texts of the logging helpers. Each test builds its own provider, client or logger, so the tests
 * share no state and need no order.
 */
using System.Diagnostics;
using System.Reflection;
using Elladex.Messaging.Services.ErrorHandling;
using Elladex.Messaging.Services.Exceptions;
using Elladex.Messaging.Services.Extensions;
using Elladex.Messaging.Services.Logging;
using Elladex.Nats;
using Elladex.Nats.Models;
using FluentResults;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elladex.Messaging.Services.Tests;

public class UnitTests
{
    [Fact]
    public async Task Handle_CallsRegisteredHandler_OrThrowsHandlerNotFound()
    {
        // One message serves all three dispatch paths, so only the registrations differ between
        // the failing half and the succeeding half.
        var message = new BaseMessage<Ping> { Data = new Ping("hi"), Saga = new SagaModel("s", Guid.NewGuid()) };
        // No registrations at all, so every path must fail its handler lookup.
        var empty = new ServiceCollection().BuildServiceProvider();
        Func<IServiceProvider, Task>[] calls =
        [
            sp => sp.HandleRequestAsync<Ping, Pong>(message, default),
            sp => sp.HandleCompleteRequestAsync<Ping, Pong>(message, default),
            sp => sp.HandleJetStreamMessageAsync(message, default)
        ];
        foreach (var call in calls)
        {
            // All three paths throw the same exception type, and the code and message are checked
            // together as one tuple.
            var e = await Assert.ThrowsAsync<MessageHandlerNotFoundException>(() => call(empty));
            Assert.Equal(("handler_not_found", "Не найден обработчик сообщения для типа `Ping`"), (e.ErrorCode, e.Message));
        }

        var recorder = new Recorder();
        // Echo serves the request and complete-request paths; the JetStream path relies only on
        // what the recorder registers.
        var services = new ServiceCollection().AddSingleton<INatsRequestHandler<Ping, Pong>, Echo>()
            .AddSingleton<INatsCompleteRequestHandler<Ping, Pong>, Echo>();
        recorder.Register(services);
        var sp = services.BuildServiceProvider();
        // HandleRequestAsync yields the Pong itself, while HandleCompleteRequestAsync yields a
        // wrapper whose Data holds it.
        Assert.Equal("HI", (await sp.HandleRequestAsync<Ping, Pong>(message, default)).Text);
        Assert.Equal("hi", (await sp.HandleCompleteRequestAsync<Ping, Pong>(message, default)).Data!.Text);
        await sp.HandleJetStreamMessageAsync(message, default);
        // A single "handle" event shows the JetStream path reached the recorder's handler exactly
        // once.
        Assert.Equal(["handle"], recorder.Events);
    }

    /// <summary>
    /// Queues the replies the proxy gives in order, makes one RequestReplyAsync call and returns
    /// the final result with the number of calls that reached the client; the cast goes through
    /// object because DispatchProxy.Create returns the interface type.
    /// </summary>
    private static async Task<(ResponseResult, int)> RequestAsync(NatsRequestRetryOptions? retry,
        params ResponseResult[] results)
    {
        var client = DispatchProxy.Create<INssClient, ScriptedClient>();
        var scripted = (ScriptedClient)(object)client;
        foreach (var result in results) scripted.Results.Enqueue(result);
        var reply = await client.RequestReplyAsync<Ping, Pong>(new NatsSubject("s"), new Ping("x"), retry: retry);
        return (reply.ResponseResult, scripted.Calls);
    }

    [Fact]
    public async Task RequestReply_RetriesOnlyNoResponders_WithCappedBackoff()
    {
        const ResponseResult none = ResponseResult.NoResponders;
        var watch = Stopwatch.StartNew();
        var capped = new NatsRequestRetryOptions
            { InitialDelay = TimeSpan.FromMilliseconds(50), BackoffFactor = 100, MaxDelay = TimeSpan.FromMilliseconds(100) };
        // Four NoResponders are queued but only three calls happen, so one reply is left unused;
        // the waits are 50 ms, then 50×100 = 5000 ms capped to 100 ms, about 150 ms in all, hence
        // the 140 ms floor.
        Assert.Equal((none, 3), await RequestAsync(capped, none, none, none, none));
        // 50 ms, then 100 ms instead of 5 s.
        Assert.InRange(watch.ElapsedMilliseconds, 140, 2000);

        var fast = new NatsRequestRetryOptions { InitialDelay = TimeSpan.Zero };
        // Retrying stops at the first result other than NoResponders: Error comes back on call 2
        // and the third queued reply is never read.
        Assert.Equal((ResponseResult.Error, 2), await RequestAsync(fast, none, ResponseResult.Error, none));
        // MaxAttempts of zero still makes one call and no retry, and null options below behave the
        // same.
        Assert.Equal((none, 1), await RequestAsync(fast with { MaxAttempts = 0 }, none, none));
        Assert.Equal((none, 1), await RequestAsync(null, none, none));
    }

    [Fact]
    public void TenantFrozen_DataHoldsCompany_AndSagaOnlyWhenGiven()
    {
        var company = Guid.NewGuid();
        var withSaga = TenantFrozenNatsError.Create(company, new SagaModel("saga-1", Guid.NewGuid()));
        var withoutSaga = TenantFrozenNatsError.Create(company, null);

        Assert.Equal(("tenant_frozen", "tenant_frozen"), (withSaga.ErrorType, withoutSaga.ErrorType));
        // The JSON holds company_id and saga_id, where saga_id is the first SagaModel argument;
        // without a saga the key is left out, not written as null.
        Assert.Equal($"{{\"company_id\":\"{company}\",\"saga_id\":\"saga-1\"}}", withSaga.Data!.Value.GetRawText());
        Assert.Equal($"{{\"company_id\":\"{company}\"}}", withoutSaga.Data!.Value.GetRawText());
    }

    [Fact]
    public void ResultExtensions_ReadFirstNatsError()
    {
        var cancelled = new NatsError("stop", "cancelled") { IsCancellation = true };
        // The list holds a plain Error first, so GetNatsError must skip errors that are not
        // NatsError and return the first one that is.
        var failed = Result.Fail(new Error("plain")).WithError(cancelled).WithError(new NatsError("later", "other"));

        Assert.Same(cancelled, failed.GetNatsError());
        Assert.Equal("cancelled", failed.GetErrorType());
        Assert.True(failed.HasErrorType("cancelled"));
        // Error-type matching is case-sensitive.
        Assert.False(failed.HasErrorType("Cancelled"));
        Assert.True(failed.IsCancellation());
        Assert.False(Result.Fail("plain").IsCancellation());
        Assert.Null(Result.Ok().GetNatsError());
    }

    [Fact]
    public void LogMessage_WritesEventIdLevelAndText()
    {
        var logger = new CapturingLogger();
        LogMessage.Info.HandleRequestReceived(logger, 2, "Ping", "{}");
        LogMessage.Info.HandleRequestReceivedShorten(logger, 2, "Ping");
        LogMessage.Info.HandleMessageReceived(logger, 1, "Ping", "{}");
        LogMessage.Info.HandleMessageReceivedShorten(logger, 1, "Ping");
        LogMessage.Info.HandleResponseReceived(logger, "Pong", "{}");
        LogMessage.Info.HandleResponseShortenReceived(logger, "Pong");
        LogMessage.Error.HandleRequestError(logger, new Exception());
        LogMessage.Error.HandleMessageError(logger, new Exception());
        LogMessage.Error.HandleResponseError(logger, "bad");

        const LogLevel info = LogLevel.Information;
        // Entries are compared in order; each shortened variant shares the event id of its full
        // form, and the exceptions passed in do not appear in the text.
        Assert.Equal(
        [
            (90000, info, "Получен запрос [2] Ping: {}"),
            (90000, info, "Получен запрос [2] Ping. Запрос будет усечен"),
            (90001, info, "Получено сообщение [1] Ping: {}"),
            (90001, info, "Получено сообщение [1] Ping. Сообщение будет усечено"),
            (90004, info, "Получено сообщение [Pong]: {}"),
            (90004, info, "Получен успешный ответ [Pong]. Ответ будет усечен"),
            (90002, LogLevel.Error, "Ошибка обработки запроса."),
            (90003, LogLevel.Error, "Ошибка обработки сообщения."),
            (90005, LogLevel.Error, "Получена ошибка: bad")
        ], logger.Entries);
    }
}
