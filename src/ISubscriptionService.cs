namespace Elladex.Messaging.Services;

/// <summary>
/// Implemented by the service: opens its subscriptions and adds their handlers.
/// </summary>
public interface ISubscriptionService
{
    Task SubscribeAsync(CancellationToken ct);
}
