/*
 * Defines the wire vocabulary: a byte-sized message type, records for the message bodies, and a
 * fixed binary header for frames. Frames do not go through Wire packing; they use FrameHeader's
 * own little-endian layout, and the JPEG bytes follow it directly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DormeVia.Protocol
{
    /// <summary>The first byte of every message between the host and the server.</summary>
    public enum MsgType : byte
    {
        /// <summary>
        /// Values come from position, starting with Register = 0, so inserting or reordering
        /// members changes the byte sent for every later type.
        /// </summary>
        Register, Registered, SetPin, AcceptRequest, AcceptResponse, SessionStart, SessionEnd,
        Monitors, SelectMonitor, Frame, FrameAck, Input, DesktopState, ElevateRequest, ElevateReply,
        Clipboard, FileStart, FileChunk, FileEnd,
    }

    public sealed record RegisterMsg(string Id, string Token, string Machine, string Os, string Pin,
        bool RequireAccept, string Version, string? PwSalt, string? PwHash);
    public sealed record RegisteredMsg(bool Ok, string Id, string? Error);
    public sealed record SetPinMsg(string Pin);
    public sealed record AcceptRequestMsg(string SessionId, string ViewerName, string ViewerCompany, string ViewerIp);
    public sealed record AcceptResponseMsg(string SessionId, bool Accepted);
    public sealed record SessionStartMsg(string PeerName, string PeerCompany, bool Unattended);
    public sealed record SessionEndMsg(string Reason);
    public sealed record MonitorInfo(int Index, string Name, int X, int Y, int Width, int Height, bool Primary);
    public sealed record MonitorsMsg(List<MonitorInfo> Monitors, int Active);
    public sealed record SelectMonitorMsg(int Index);
    public sealed record DesktopStateMsg(bool Secure);
    public sealed record ElevateReplyMsg(string Status, string? Ticket);
    public sealed record ClipboardMsg(string Text);
    /// <summary>Kind "move", "button" (Button 0 left, 1 right, 2 middle), "wheel" or "key" (Key: virtual-key code).</summary>
    public sealed record InputMsg(int Mon, string Kind, int X, int Y, int Button, int Delta, int Key, bool Down);
    /// <summary>
    /// Id ties FileChunk and FileEnd to this start; Size is what the receiver checks the received
    /// byte count against.
    /// </summary>
    public sealed record FileStartMsg(int Id, string Name, long Size);
    public sealed record FileEndMsg(int Id);

    /// <summary>Where a frame's JPEG belongs: the monitor, its size, and the dirty rectangle.</summary>
    public sealed record FrameHeader(int Mon, int Width, int Height, int X, int Y, int W, int H)
    {
        /// <summary>
        /// One type byte plus seven int32 fields makes 29 bytes before the JPEG.
        /// </summary>
        public const int Size = 1 + 7 * 4;

        /// <summary>[Frame][7 int32 little-endian][JPEG].</summary>
        public static byte[] Build(FrameHeader h, byte[] jpeg)
        {
            var buf = new byte[Size + jpeg.Length];
            buf[0] = (byte)MsgType.Frame;
            // Fields are written in this order at offsets 1, 5, 9 and so on up to 25, and Parse
            // reads them back by the same index.
            var fields = new[] { h.Mon, h.Width, h.Height, h.X, h.Y, h.W, h.H };
            for (var i = 0; i < fields.Length; i++)
                BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1 + i * 4, 4), fields[i]);
            jpeg.CopyTo(buf, Size);
            return buf;
        }

        public static FrameHeader Parse(byte[] msg)
        {
            // Only the header is read; the JPEG starts at offset Size in msg. A message shorter
            // than 29 bytes makes AsSpan throw.
            int F(int i) => BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(1 + i * 4, 4));
            return new FrameHeader(F(0), F(1), F(2), F(3), F(4), F(5), F(6));
        }
    }
}
