/*
 * Acts as the client end of the engine protocol. TryConnect opens the pipe and hands over the key;
 * Capture, SendInput and ReleaseAll then each write one op with its fields and read the engine's
 * answer. All traffic goes through Request, which serialises calls and turns the first IO or
 * disposal failure into the Lost state. From then on every call returns default without touching
 * the pipe.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using DormeVia.Host.Services;
using DormeVia.Protocol;

namespace DormeVia.Host.Engine;

/// <summary>
/// The elevated engine seen as a capture source: each call is one request and answer over its pipe,
/// under one lock, since the capture loop and the input handler call it from two threads.
/// </summary>
public sealed class PipeCapture : IScreenCapture
{
    private readonly NamedPipeClientStream _pipe;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;
    private readonly object _lock = new();

    private PipeCapture(NamedPipeClientStream pipe, int monitor)
    {
        _pipe = pipe;
        _reader = new BinaryReader(pipe);
        _writer = new BinaryWriter(pipe);
        Monitor = monitor;
    }

    public int Monitor { get; set; }
    public string Backend => "Engine";
    /// <summary>
    /// Once true it stays true; callers see it through Failing as well.
    /// </summary>
    public bool Lost { get; private set; }
    public bool Failing => Lost;

    /// <summary>Connects and hands over the key; null when that cannot be done in time or the key is refused.</summary>
    public static PipeCapture? TryConnect(string pipe, string key, int monitor, int timeoutMs)
    {
        var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
        try
        {
            client.Connect(timeoutMs);
            var engine = new PipeCapture(client, monitor);
            engine._writer.Write(key);
            engine._writer.Flush();
            // The engine answers true after a matching key; a wrong key closes the pipe instead,
            // so this read throws and lands in the catch.
            if (engine._reader.ReadBoolean()) return engine;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
        // Reached on refusal or failure; the stream is disposed so no pipe handle stays open.
        client.Dispose();
        return null;
    }

    public (Rectangle dirty, byte[] payload)? Capture(bool full, long quality)
    {
        return Request(delegate
        {
            _writer.Write(EngineHost.OpCapture);
            _writer.Write(Monitor);
            _writer.Write(full);
            _writer.Write(quality);
            _writer.Flush();
            // Reads must follow EngineHost's OpCapture writes in order: bool, X, Y, Width, Height,
            // length, bytes.
            if (!_reader.ReadBoolean()) return ((Rectangle, byte[])?)null;
            var r = new Rectangle(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
            return (r, _reader.ReadBytes(_reader.ReadInt32()));
        });
    }

    public void SendInput(InputMsg msg)
    {
        // The message is packed before the lock is taken, because only the pipe exchange needs the
        // lock.
        var packed = Wire.Pack(MsgType.Input, msg);
        Request(delegate
        {
            _writer.Write(EngineHost.OpInput);
            _writer.Write(packed.Length);
            _writer.Write(packed);
            _writer.Flush();
            return _reader.ReadBoolean();
        });
    }

    public void ReleaseAll()
    {
        Request(delegate
        {
            _writer.Write(EngineHost.OpRelease);
            _writer.Flush();
            return _reader.ReadBoolean();
        });
    }

    private T? Request<T>(Func<T> call)
    {
        lock (_lock)
        {
            // A lost pipe is not retried here; after that, every request returns default.
            if (Lost) return default;
            try { return call(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // Other exception types are not caught and reach the caller.
                Lost = true;
                return default;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            Lost = true;
            // Taking the lock waits for any exchange in progress to finish before the pipe is
            // closed.
            _pipe.Dispose();
        }
    }
}
