/*
 * Streams a file to the peer in order: a start message with the file's name and length, then raw
 * chunk messages built in one reused buffer, then an end message. Progress is reported after each
 * chunk as bytes sent and the total.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DormeVia.Protocol
{
    /// <summary>Sends one file: FileStart, 64 KiB FileChunk messages, FileEnd.</summary>
    public static class FileSender
    {
        private const int ChunkSize = 64 * 1024;

        public static async Task SendAsync(Peer peer, int id, string path, Action<long, long> progress, CancellationToken ct)
        {
            using var file = File.OpenRead(path);
            var total = file.Length;
            await peer.SendAsync(Wire.Pack(MsgType.FileStart, new FileStartMsg(id, Path.GetFileName(path), total)), ct);
            // The five header bytes, the type and the little-endian id, are written once; each
            // read fills only the data area after them.
            var buf = new byte[5 + ChunkSize];
            buf[0] = (byte)MsgType.FileChunk;
            BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1, 4), id);
            long sent = 0;
            int n;
            while ((n = await file.ReadAsync(buf.AsMemory(5, ChunkSize), ct)) > 0)
            {
                // Each chunk is sent as its own array of 5 + n bytes, so the next read can refill
                // the shared buffer.
                await peer.SendAsync(buf.AsSpan(0, 5 + n).ToArray(), ct);
                sent += n;
                progress(sent, total);
            }
            await peer.SendAsync(Wire.Pack(MsgType.FileEnd, new FileEndMsg(id)), ct);
        }
    }
}
