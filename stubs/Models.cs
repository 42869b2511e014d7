// Stand-in for the maker's Elladex.Nats.Models, which can't be had: only what this project calls.
using System.Text.Json;

namespace Elladex.Nats.Models;

public record SagaModel(string SagaId, Guid EventId);

public class BaseMessage<T>
{
    public int MessageType { get; set; }

    public SagaModel Saga { get; set; } = null!;

    public T Data { get; set; } = default!;
}

public record BaseError(string Message, string ErrorType, JsonElement? Data = null);

public class BaseResponseSlim<T>
{
    public T? Data { get; set; }

    public BaseError? Error { get; set; }
}

public class BaseResponse<T> : BaseResponseSlim<T>
{
    public ResponseResult ResponseResult { get; set; }
}

public enum ResponseResult
{
    Success,
    Error,
    NoResponders
}

public enum HandleResult
{
    Ack,
    Nak,
    Term
}

public static class BaseMessageExtensions
{
    public static BaseResponseSlim<TResponse> ToResponse<TRequest, TResponse>(this BaseMessage<TRequest> message,
        TResponse response) => new() { Data = response };

    public static BaseResponseSlim<TResponse> ToErrorResponse<TRequest, TResponse>(this BaseMessage<TRequest> message,
        BaseError error) => new() { Error = error };
}
