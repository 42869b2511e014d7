/*
 * One server shared by the "nats" test collection. InitializeAsync launches nats-server, waits
 * until its port accepts TCP and sets Url. DisposeAsync kills the server and removes its
 * directory. When NATS_URL is set, nothing is started or removed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Elladex.Messaging.Services.Tests;

/// <summary>
/// Starts `nats-server -js` on a free loopback port with a temp store, unless NATS_URL names a server.
/// </summary>
public sealed class NatsServer : IAsyncLifetime
{
    private Process? _process;
    private string? _store;

    public string Url { get; private set; } = Environment.GetEnvironmentVariable("NATS_URL") ?? "";

    public async Task InitializeAsync()
    {
        if (Url != "") return;

        // Port 0 lets the OS pick a free port, which is read and then released for nats-server to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _store = Directory.CreateTempSubdirectory("nats").FullName;
        _process = Process.Start("nats-server", $"-js -a 127.0.0.1 -p {port} -sd {_store} -l {_store}/log");
        Url = $"nats://127.0.0.1:{port}";
        // Up to 100 failed connects are retried 100 ms apart. When the 101st fails, the filter
        // lets SocketException escape and startup fails.
        for (var attempt = 0;; attempt++)
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
    }

    public Task DisposeAsync()
    {
        _process?.Kill();
        // The process must be gone before its store and log are deleted.
        _process?.WaitForExit();
        if (_store is not null) Directory.Delete(_store, true);
        return Task.CompletedTask;
    }
}

[CollectionDefinition("nats")]
public class NatsCollection : ICollectionFixture<NatsServer>;
