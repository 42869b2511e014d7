namespace Elladex.Messaging.Services;

/// <summary>
/// Tracker used when no IMessageProcessingTracker is registered: processing is not tracked.
/// </summary>
public sealed class NullMessageProcessingTracker : IMessageProcessingTracker, IDisposable
{
    public static readonly NullMessageProcessingTracker Instance = new();

    private NullMessageProcessingTracker()
    {
    }

    public IDisposable BeginProcessing(Guid eventId, Type messageType) => this;

    public void Dispose()
    {
    }
}
