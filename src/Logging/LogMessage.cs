/*
 * Holds event ids and source-generated logging methods for incoming requests, messages and
 * responses, and for errors raised while handling them. Each partial method marked with
 * LoggerMessage gets its body from the logging source generator, which binds the template
 * placeholders to the method parameters by name. The Info methods come in pairs: one writes the
 * full payload, and a "shortened" one logs only the type and warns that the payload will be
 * truncated. The two methods in each pair share one event id. The Error methods record either an
 * exception or an error text.
 */
using Microsoft.Extensions.Logging;

namespace Elladex.Messaging.Services.Logging;

public static partial class LogMessage
{
    /// <summary>
    /// Event ids sit in one contiguous block from 90000 to 90005, so log filters can select this
    /// component's entries by range.
    /// </summary>
    public static class EventIds
    {
        public const int HandleRequestReceived = 90000;
        public const int HandleMessageReceived = 90001;
        public const int HandleRequestError = 90002;
        public const int HandleMessageError = 90003;
        public const int HandleResponseReceived = 90004;
        public const int HandleResponseError = 90005;
    }

    public static partial class Info
    {
        /// <summary>
        /// Logs a received request with its payload; the int messageType fills {MessageType} in
        /// brackets, ahead of the request type name.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleRequestReceived,
            Level = LogLevel.Information,
            Message = "Получен запрос [{MessageType}] {RequestType}: {Message}")]
        public static partial void HandleRequestReceived(
            ILogger logger,
            int messageType,
            string requestType,
            string message);

        /// <summary>
        /// Shares event id 90000 with the full variant and omits {Message}, so the payload itself
        /// is never written to the log.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleRequestReceived,
            Level = LogLevel.Information,
            Message = "Получен запрос [{MessageType}] {RequestType}. Запрос будет усечен")]
        public static partial void HandleRequestReceivedShorten(      
            ILogger logger,      
            int messageType,
            string requestType);

        /// <summary>
        /// Same shape as the request log but for messages, under event id 90001.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleMessageReceived,
            Level = LogLevel.Information,
            Message = "Получено сообщение [{MessageType}] {RequestType}: {Message}")]
        public static partial void HandleMessageReceived(
            ILogger logger,
            int messageType,
            string requestType,            
            string message);

        /// <summary>
        /// Payload-free counterpart for messages that shares event id 90001, for when the message
        /// body is not to be written.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleMessageReceived,
            Level = LogLevel.Information,
            Message = "Получено сообщение [{MessageType}] {RequestType}. Сообщение будет усечено")]
        public static partial void HandleMessageReceivedShorten(       
            ILogger logger,     
            int messageType,
            string requestType);

        /// <summary>
        /// Unlike the request and message methods, messageType here is a string, and no request
        /// type placeholder exists.
        /// </summary>
        [LoggerMessage(
           EventId = EventIds.HandleResponseReceived,
           Level = LogLevel.Information,
           Message = "Получено сообщение [{MessageType}]: {Message}")]
        public static partial void HandleResponseReceived(
            ILogger logger,
            string messageType,
            string message);

        /// <summary>
        /// Shares event id 90004 with the full response log but writes only the type, without the
        /// body.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleResponseReceived,
            Level = LogLevel.Information,
            Message = "Получен успешный ответ [{MessageType}]. Ответ будет усечен")]
        public static partial void HandleResponseShortenReceived(
            ILogger logger,
            string messageType);
    }   

    public static partial class Error
    {
        /// <summary>
        /// The Exception parameter has no placeholder in the template, so the generator attaches it
        /// to the log entry as its exception.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleRequestError,
            Level = LogLevel.Error,
            Message = "Ошибка обработки запроса.")]
        public static partial void HandleRequestError(
            ILogger logger,
            Exception ex);

        /// <summary>
        /// Same as the request error but under event id 90003, so request and message failures can
        /// be told apart.
        /// </summary>
        [LoggerMessage(
            EventId = EventIds.HandleMessageError,
            Level = LogLevel.Error,
            Message = "Ошибка обработки сообщения.")]
        public static partial void HandleMessageError(
            ILogger logger,
            Exception ex);

        /// <summary>
        /// Takes only an error text rather than an Exception, so no exception or stack trace is
        /// attached to the entry.
        /// </summary>
        [LoggerMessage(
           EventId = EventIds.HandleResponseError,
           Level = LogLevel.Error,
           Message = "Получена ошибка: {ErrorMessage}")]
        public static partial void HandleResponseError(ILogger logger, string errorMessage);
    }
}
