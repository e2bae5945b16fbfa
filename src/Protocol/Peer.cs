/*
 * Wraps one WebSocket so that whole binary messages go out one at a time under a semaphore, while
 * a single reader joins incoming fragments into complete messages.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace DormeVia.Protocol
{
    /// <summary>A WebSocket that carries whole binary messages, one send at a time.</summary>
    public sealed class Peer
    {
        private readonly WebSocket _ws;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly byte[] _receiveBuffer = new byte[64 * 1024];   // one reader at a time

        public Peer(WebSocket ws) { _ws = ws; }

        public async Task SendAsync(byte[] msg, CancellationToken ct)
        {
            // The wait can be cancelled before the lock is taken; Release runs only once the lock
            // is held.
            await _sendLock.WaitAsync(ct);
            try { await _ws.SendAsync(msg, WebSocketMessageType.Binary, true, ct); }
            finally { _sendLock.Release(); }
        }

        /// <summary>A whole message, its fragments joined; null once the other side closes.</summary>
        public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
        {
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await _ws.ReceiveAsync(_receiveBuffer, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // Answers a close that the other side started, completing the handshake;
                    // errors from that answer are ignored, and the result is still null.
                    if (_ws.State == WebSocketState.CloseReceived)
                        try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", ct); } catch (WebSocketException) { }
                    return null;
                }
                ms.Write(_receiveBuffer, 0, r.Count);
                // Fragments are appended until the end-of-message flag; for example, a 150 KiB
                // frame arrives in three reads of at most 64 KiB.
                if (r.EndOfMessage) return ms.ToArray();
            }
        }
    }
}
