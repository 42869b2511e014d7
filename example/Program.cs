/*
 * Builds and starts the host, then uses the host's own INssClient to run three steps in order on
 * one text: a request whose reply or mapped error is printed, a published note awaited until
 * TextListener sees it, and a key-value write that is read straight back. TextHandler is resolved
 * per scope, while TextListener is a single instance shared by the container and the code below.
 */
using Elladex.ErrorHandling.Exceptions;
using Elladex.Messaging.Services;
using Elladex.Messaging.Services.ErrorHandling;
using Elladex.Messaging.Services.Extensions;
using Elladex.Nats;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// A service that answers text requests on one subject, listens for text notes on it, and keeps the last text
// in a key-value bucket. Usage: dotnet run --project example -- [--Nats:Url=nats://host:port] "some text"
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddNatsMessagingServices(builder.Configuration);
builder.Services.AddSingleton<ISubscriptionService, TextSubscriptions>();
builder.Services.AddScoped<INatsRequestHandler<TextRequest, TextReply>, TextHandler>();
builder.Services.AddSingleton<TextListener>();
// The factory hands out the TextListener singleton, so main awaits the same instance that the
// handlers receive; a separate AddSingleton with TextListener as the implementation would build a
// second instance, and nothing would await its Received.
builder.Services.AddSingleton<INatsHandler<TextNote>>(sp => sp.GetRequiredService<TextListener>());
builder.Services.AddSingleton<INatsExceptionMapper, ExceptionMapper>();

using var host = builder.Build();
// The tests expect subscriptions to be made during host start, so requests go out only after this.
await host.StartAsync();
var client = host.Services.GetRequiredService<INssClient>();
var text = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "hello";

var reply = await client.RequestReplyAsync<TextRequest, TextReply>(TextSubscriptions.Subject, new TextRequest(text),
    retry: NatsRequestRetryOptions.Default);
// Only the member that matches the result is read; any other result, such as NoResponders, means
// nobody answered.
Console.WriteLine(reply.ResponseResult switch
{
    ResponseResult.Success => $"Reply: {reply.Data!.Text}",
    ResponseResult.Error => $"Error: {reply.Error!.ErrorType}: {reply.Error.Message}",
    _ => "No responders"
});

await client.PublishAsync(TextSubscriptions.Subject, new TextNote(text));
// WaitAsync throws TimeoutException if no note arrives within 10 seconds.
await host.Services.GetRequiredService<TextListener>().Received.Task.WaitAsync(TimeSpan.FromSeconds(10));

var bucket = new KvBucket("example");
await client.PublishKeyValueAsync(bucket, "last", new TextNote(text), default);
Console.WriteLine($"Stored: {(await client.GetValueAsync<TextNote>(bucket, "last", default)).Text}");
await host.StopAsync();

public record TextRequest(string Text);

public record TextReply(string Text);

public record TextNote(string Text);

public sealed class TextSubscriptions(INssClient client) : ISubscriptionService
{
    public static readonly NatsSubject Subject = new("example.text");

    public async Task SubscribeAsync(CancellationToken ct) =>
        (await client.SubscribeAsync(Subject.Subject, ct)).AddRequestHandler<TextRequest, TextReply>()
        .AddNatsListener<TextNote>();
}

public sealed class TextHandler : INatsRequestHandler<TextRequest, TextReply>
{
    /// <summary>
    /// Text that is empty after Trim is refused, but the reply uppercases the untrimmed text, so "
    /// ab " becomes " AB ". The throw happens during the call itself, not as a faulted task.
    /// </summary>
    public Task<TextReply> HandleAsync(BaseMessage<TextRequest> context, CancellationToken ct = default) =>
        context.Data.Text.Trim() == ""
            ? throw new EmptyTextException()
            : Task.FromResult(new TextReply(context.Data.Text.ToUpperInvariant()));
}

public sealed class EmptyTextException() : CustomException("The text is empty")
{
    public override string ErrorTitle => "Empty text";

    public override string ErrorCode => "empty_text";
}

public sealed class ExceptionMapper : INatsExceptionMapper
{
    /// <summary>
    /// ErrorType is the ErrorCode of a CustomException, so EmptyTextException gives "empty_text";
    /// any other exception gives "internal_error".
    /// </summary>
    public BaseError Map(Exception exception, NatsExceptionContext context) =>
        new(exception.Message, exception is CustomException custom ? custom.ErrorCode : "internal_error");
}

public sealed class TextListener : INatsHandler<TextNote>
{
    public readonly TaskCompletionSource Received = new();

    public Task HandleAsync(BaseMessage<TextNote> context, CancellationToken ct = default)
    {
        Console.WriteLine($"Received: {context.Data.Text}");
        // TrySetResult is used because a second note would make SetResult throw.
        Received.TrySetResult();
        return Task.CompletedTask;
    }
}
