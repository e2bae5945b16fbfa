using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using DormeVia.Protocol;
using Xunit;

namespace DormeVia.Tests;

public sealed class FileTransferTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dormevia-files-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    /// <summary>Two Peers joined by a loopback socket.</summary>
    private static async Task<(Peer a, Peer b)> PeerPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        listener.Stop();
        return (new Peer(WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero)),
                new Peer(WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero)));
    }

    private static void Deliver(FileReceiver receiver, byte[] msg)
    {
        switch ((MsgType)msg[0])
        {
            case MsgType.FileStart: receiver.Start(Wire.Unpack<FileStartMsg>(msg)); break;
            case MsgType.FileChunk: receiver.Chunk(msg); break;
            case MsgType.FileEnd: receiver.End(Wire.Unpack<FileEndMsg>(msg)); break;
        }
    }

    [Fact]
    public async Task A_file_arrives_whole_and_never_over_an_existing_one()
    {
        var source = Path.Combine(_dir, "out", "report.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        var content = new byte[150_000];
        new Random(7).NextBytes(content);
        File.WriteAllBytes(source, content);

        var (sender, receiving) = await PeerPair();
        var receiver = new FileReceiver(Path.Combine(_dir, "in"));
        var saved = new System.Collections.Generic.List<string>();
        long lastGot = 0;
        receiver.Progress += (_, got, _) => lastGot = got;
        receiver.Completed += saved.Add;
        var pump = Task.Run(async () =>
        {
            byte[]? msg;
            while ((msg = await receiving.ReceiveAsync(CancellationToken.None)) != null) Deliver(receiver, msg);
        });

        long progressed = 0;
        await FileSender.SendAsync(sender, 1, source, (sent, _) => progressed = sent, default);
        await FileSender.SendAsync(sender, 2, source, (_, _) => { }, default);
        await Harness.Until(() => saved.Count == 2);

        Assert.Equal(content.Length, progressed);
        Assert.Equal(content.Length, lastGot);
        Assert.Equal(Path.Combine(_dir, "in", "report.bin"), saved[0]);
        Assert.NotEqual(saved[0], saved[1]);
        Assert.Equal(content, File.ReadAllBytes(saved[0]));
        Assert.Equal(content, File.ReadAllBytes(saved[1]));
    }

    [Fact]
    public void A_short_or_aborted_file_fails_and_leaves_nothing()
    {
        var receiver = new FileReceiver(_dir);
        var failed = 0;
        receiver.Failed += _ => failed++;
        var chunk = new byte[] { (byte)MsgType.FileChunk, 5, 0, 0, 0, 1, 2, 3 };

        receiver.Start(new FileStartMsg(5, "../short.txt", 10));
        receiver.Chunk(chunk);
        receiver.End(new FileEndMsg(5));
        Assert.Equal(1, failed);

        receiver.Start(new FileStartMsg(5, "aborted.txt", 10));
        receiver.Chunk(chunk);
        receiver.Abort();
        Assert.Equal(2, failed);
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
