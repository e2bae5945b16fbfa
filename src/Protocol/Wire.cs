using System;
using System.Text.Json;

namespace DormeVia.Protocol
{
    /// <summary>One message: its type byte, then the UTF-8 JSON of its record.</summary>
    public static class Wire
    {
        public static byte[] Pack(MsgType type, object? body)
        {
            var json = body == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType());
            var buf = new byte[1 + json.Length];
            buf[0] = (byte)type;
            json.CopyTo(buf, 1);
            return buf;
        }

        /// <summary>Throws on a message whose JSON does not read as T.</summary>
        public static T Unpack<T>(byte[] msg)
        {
            return JsonSerializer.Deserialize<T>(msg.AsSpan(1))
                ?? throw new FormatException("Empty " + typeof(T).Name + ".");
        }

        public static bool TryUnpack<T>(byte[] msg, out T value)
        {
            try { value = Unpack<T>(msg); return true; }
            catch (Exception) { value = default!; return false; }
        }
    }
}
