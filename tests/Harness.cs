using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DormeVia.Host.Services;
using DormeVia.Protocol;
using DormeVia.StandIn;

namespace DormeVia.Tests;

/// <summary>The stand-in server on a free port, and a way to wait for what hosts send it.</summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// Holds each raw message in arrival order; byte 0 is its MsgType, which Next reads.
    /// </summary>
    private readonly Channel<byte[]> _received = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource _cts = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "dormevia-" + Guid.NewGuid().ToString("N"));
    public readonly StandInServer Server;
    public readonly string Url;

    public Harness()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so the server can bind that
        // port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"ws://localhost:{port}/";
        Server = new StandInServer($"http://localhost:{port}/", Path.Combine(Folder, "server"), TextWriter.Null);
        Server.Received += msg => _received.Writer.TryWrite(msg);
        Server.Start();
    }

    /// <summary>A host with its own config file, pointed at this server and running.</summary>
    public (HostClient client, HostConfig config, string path) StartHost(Action<HostConfig, HostClient>? before = null)
    {
        var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
        var config = HostConfig.Load(path);
        config.ServerUrl = Url;
        var client = new HostClient(config);
        before?.Invoke(config, client);
        // Not awaited: the host keeps running until Dispose cancels _cts.
        _ = client.RunAsync(_cts.Token);
        return (client, config, path);
    }

    /// <summary>The next message of this type that a host sends.</summary>
    public async Task<T> Next<T>(MsgType type, int seconds = 10)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            // If no message arrives within the timeout, this throws OperationCanceledException
            // instead of waiting forever.
            var msg = await _received.Reader.ReadAsync(timeout.Token);
            // Messages of other types are read and dropped here, so a later Next call cannot see
            // them.
            if ((MsgType)msg[0] == type) return Wire.Unpack<T>(msg);
        }
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Polls every 20 ms and throws TimeoutException once the deadline passes with the
        // condition still false.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        Server.Stop();
        // An IOException is ignored, so the folder may be left behind.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
