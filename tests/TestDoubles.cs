/*
 * Test doubles. Echo answers Ping both as a plain and as a complete request handler, and Mapper
 * builds errors from the exception and the saga. Recorder is handler and tracker in one, so a test
 * can await each message after its processing scope has ended. ScriptedClient answers any call on
 * the proxied interface from a queue, and CapturingLogger keeps every log entry.
 */
using System.Reflection;
using System.Threading.Channels;
using Elladex.ErrorHandling.Exceptions;
using Elladex.Messaging.Services.ErrorHandling;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elladex.Messaging.Services.Tests;

public record Ping(string Text);

public record Pong(string Text);

public sealed class Echo : INatsRequestHandler<Ping, Pong>, INatsCompleteRequestHandler<Ping, Pong>
{
    public Task<Pong> HandleAsync(BaseMessage<Ping> context, CancellationToken ct = default) =>
        context.Data.Text == "" ? throw new ArgumentException("empty") : Task.FromResult(new Pong(context.Data.Text.ToUpperInvariant()));

    /// <summary>
    /// This is an explicit implementation, so it is reached only through
    /// INatsCompleteRequestHandler. It returns the text unchanged and reports empty text as a
    /// "validation" error instead of throwing.
    /// </summary>
    Task<BaseResponseSlim<Pong>> INatsCompleteRequestHandler<Ping, Pong>.HandleAsync(BaseMessage<Ping> context,
        CancellationToken ct) => Task.FromResult(context.Data.Text == ""
        ? new BaseResponseSlim<Pong> { Error = new BaseError("empty", "validation") }
        : new BaseResponseSlim<Pong> { Data = new Pong(context.Data.Text) });
}

public sealed class Mapper : INatsExceptionMapper
{
    /// <summary>
    /// ErrorType is a CustomException's ErrorCode, or otherwise the runtime type name, such as
    /// ArgumentException.
    /// </summary>
    public BaseError Map(Exception exception, NatsExceptionContext context) =>
        new($"{context.Saga.SagaId}: {exception.Message}",
            exception is CustomException custom ? custom.ErrorCode : exception.GetType().Name);
}

/// <summary>
/// Handler and tracker at once: records begin, handle and end, and hands each message on once its scope ends.
/// </summary>
public sealed class Recorder : INatsHandler<Ping>, IJetStreamHandler<Ping>, IMessageProcessingTracker
{
    public readonly List<string> Events = [];
    public readonly Channel<BaseMessage<Ping>> Done = Channel.CreateUnbounded<BaseMessage<Ping>>();
    /// <summary>
    /// Each JetStream delivery dequeues one result, Nak and then Ack; a third delivery would find
    /// the queue empty, and Dequeue would throw.
    /// </summary>
    public readonly Queue<HandleResult> Results = new([HandleResult.Nak, HandleResult.Ack]);
    private BaseMessage<Ping>? _last;

    public IDisposable BeginProcessing(Guid eventId, Type messageType)
    {
        Events.Add($"begin {eventId} {messageType.Name}");
        return new End(this);
    }

    public Task HandleAsync(BaseMessage<Ping> context, CancellationToken ct = default)
    {
        Events.Add("handle");
        _last = context;
        return Task.CompletedTask;
    }

    async Task<HandleResult> IJetStreamHandler<Ping>.HandleAsync(BaseMessage<Ping> context, CancellationToken ct)
    {
        await HandleAsync(context, ct);
        return Results.Dequeue();
    }

    /// <summary>
    /// The read is cancelled after 10 seconds, which throws OperationCanceledException if no
    /// message has arrived.
    /// </summary>
    public async Task<BaseMessage<Ping>> NextAsync() =>
        await Done.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);

    /// <summary>
    /// One instance is registered under all three services, so handler calls and tracker scopes
    /// share Events and _last.
    /// </summary>
    public void Register(IServiceCollection services) => services.AddSingleton<INatsHandler<Ping>>(this)
        .AddSingleton<IJetStreamHandler<Ping>>(this).AddSingleton<IMessageProcessingTracker>(this);

    private sealed class End(Recorder recorder) : IDisposable
    {
        public void Dispose()
        {
            recorder.Events.Add("end");
            // This writes whichever message was handled last: a scope closed without a handle call
            // passes on the previous message, or null if none has been handled yet.
            recorder.Done.Writer.TryWrite(recorder._last!);
        }
    }
}

/// <summary>
/// An INssClient whose every call answers the next scripted request result.
/// </summary>
public class ScriptedClient : DispatchProxy
{
    public readonly Queue<ResponseResult> Results = new();
    public int Calls;

    protected override object Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        Calls++;
        // Every call, whatever the method, gets a completed Task<BaseResponse<Pong>> holding the
        // next queued result; an empty queue throws.
        return Task.FromResult(new BaseResponse<Pong> { ResponseResult = Results.Dequeue() });
    }
}

public sealed class CapturingLogger : ILogger
{
    public readonly List<(int, LogLevel, string)> Entries = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Entries.Add((eventId.Id, logLevel, formatter(state, exception)));
}
