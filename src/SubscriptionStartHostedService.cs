using Microsoft.Extensions.Hosting;

namespace Elladex.Messaging.Services;

/// <summary>
/// Opens the service's subscriptions when the host starts.
/// </summary>
public sealed class SubscriptionStartHostedService(ISubscriptionService subscriptionService) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => subscriptionService.SubscribeAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
