/*
 * Signals that no handler is registered for a message type, with a fixed title and code and a
 * message that names the type.
 */
using Elladex.ErrorHandling.Exceptions;

namespace Elladex.Messaging.Services.Exceptions;

public class MessageHandlerNotFoundException : CustomException
{
    /// <summary>
    /// Type.Name leaves out the namespace, and a generic type shows as its arity form, such as
    /// List`1.
    /// </summary>
    public MessageHandlerNotFoundException(Type messageType) :
        base($"Не найден обработчик сообщения для типа `{messageType.Name}`")
    {
    }

    public override string ErrorTitle => "Не найден обработчик сообщения";

    public override string ErrorCode => "handler_not_found";
}
