using Elladex.Nats;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Services.Extensions;

public static class NatsRequestExtensions
{
    /// <summary>
    /// Публикация и ожидание ответа
    /// </summary>
    /// <param name="client"></param>
    /// <param name="subject"></param>
    /// <param name="request"></param>
    /// <param name="saga"></param>
    /// <param name="ct"></param>
    /// <param name="gzip"></param>
    /// <param name="timeout"></param>
    /// <param name="retry">Политика повтора при NoResponders — null = одна попытка</param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TReply"></typeparam>
    /// <returns></returns>
    public static Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(this INssClient client,
        NatsSubject subject, TRequest request,
        SagaModel? saga, CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null,
        NatsRequestRetryOptions? retry = null)
        where TRequest : class
        where TReply : class
    {
        // The lambda sends a new request on each call, so every retry is a full resend. The
        // timeout applies to each attempt, not to the whole retry sequence.
        return RetryOnNoRespondersAsync<TReply>(() => client.RequestReplyAsync<TRequest, TReply>(subject.Subject,
            request, saga, ct, gzip, timeout), retry, ct);
    }

    /// <summary>
    /// Публикация и ожидание ответа
    /// </summary>
    /// <param name="client"></param>
    /// <param name="subject"></param>
    /// <param name="request"></param>
    /// <param name="ct"></param>
    /// <param name="gzip"></param>
    /// <param name="timeout"></param>
    /// <param name="retry">Политика повтора при NoResponders — null = одна попытка</param>
    /// <typeparam name="TRequest"></typeparam>
    /// <typeparam name="TReply"></typeparam>
    /// <returns></returns>
    public static Task<BaseResponse<TReply>> RequestReplyAsync<TRequest, TReply>(this INssClient client,
        NatsSubject subject, TRequest request,
        CancellationToken ct = default, bool gzip = false, TimeSpan? timeout = null,
        NatsRequestRetryOptions? retry = null)
        where TRequest : class
        where TReply : class
    {
        return RetryOnNoRespondersAsync<TReply>(() => client.RequestReplyAsync<TRequest, TReply>(subject.Subject,
            request, ct, gzip, timeout), retry, ct);
    }

    /// <summary>
    /// Retries only on ResponseResult.NoResponders. Any other result comes back after the first
    /// attempt that produces it.
    /// </summary>
    private static async Task<BaseResponse<TReply>> RetryOnNoRespondersAsync<TReply>(
        Func<Task<BaseResponse<TReply>>> action, NatsRequestRetryOptions? retry, CancellationToken ct)
        where TReply : class
    {
        var options = retry ?? NatsRequestRetryOptions.None;
        // A MaxAttempts of zero or below still makes exactly one attempt.
        var maxAttempts = Math.Max(1, options.MaxAttempts);
        var delay = options.InitialDelay;

        for (var attempt = 1; ; attempt++)
        {
            var response = await action().ConfigureAwait(false);

            // When attempts run out, the last NoResponders response is returned as a normal value.
            // No exception is thrown for it.
            if (response.ResponseResult != ResponseResult.NoResponders || attempt >= maxAttempts) return response;

            // A zero or negative delay retries at once. Cancelling during the wait throws
            // OperationCanceledException from Task.Delay.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, ct).ConfigureAwait(false);
            // With the defaults (200 ms, factor 2, cap 2 s), the waits are 200 ms, then 400 ms for
            // three attempts. More attempts would wait 800, 1600, then 2000 ms.
            delay = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * options.BackoffFactor);
            // The cap applies only to values after the first wait. A configured InitialDelay above
            // MaxDelay is still used once.
            if (delay > options.MaxDelay) delay = options.MaxDelay;
        }
    }
}
