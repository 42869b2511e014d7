/*
 * Contract that starts tracking an event's processing and returns an IDisposable for the caller to
 * dispose.
 */
namespace Elladex.Messaging.Services;

public interface IMessageProcessingTracker
{
    IDisposable BeginProcessing(Guid eventId, Type messageType);
}
