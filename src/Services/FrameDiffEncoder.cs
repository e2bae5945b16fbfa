using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DormeVia.Host.Services;

/// <summary>
/// 64px tile diff + JPEG encode of the union bounding box. Shared by the DXGI
/// and GDI backends. quality is passed straight to the JPEG quality encoder
/// parameter.
/// </summary>
public sealed class FrameDiffEncoder
{
    private const int Tile = 64;

    // Double-buffered so the previous full frame stays available for diffing
    // and for the idle keepalive frame.
    private byte[]? _cur, _prev;
    private int _prevW, _prevH;
    /// <summary>
    /// First throws if GDI+ has no JPEG encoder.
    /// </summary>
    private readonly ImageCodecInfo _jpeg = ImageCodecInfo.GetImageEncoders()
        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>
    /// The buffer the next full frame must be copied into. Reused across encodes
    /// while its size stays the same.
    /// </summary>
    public byte[] Buffer(int bytes)
    {
        // After each swap _cur is the older array (null on the first encode), so callers must
        // overwrite every byte.
        if (_cur is null || _cur.Length != bytes)
            _cur = new byte[bytes];
        return _cur;
    }

    /// <summary>
    /// Tile-diff the filled buffer against the previous frame and encode the
    /// union bounding box. full=true (or no usable previous frame) encodes the
    /// whole frame. Returns (dirty rect in source coords, JPEG payload of that
    /// rect only). Null = every tile identical to the previous frame (no encode
    /// needed).
    /// </summary>
    public (Rectangle dirty, byte[] payload)? Process(int width, int height, int stride,
                                                      bool full, long quality)
    {
        var cur = _cur ?? throw new InvalidOperationException("Buffer() must be filled first");
        var prev = _prev;
        Rectangle r;
        // A changed size, a missing previous frame or an explicit full request means there is
        // nothing valid to diff against.
        if (full || prev is null || prev.Length != cur.Length
            || _prevW != width || _prevH != height)
        {
            r = new Rectangle(0, 0, width, height);
        }
        else
        {
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = -1;
            var maxY = -1;
            // Ceiling division: at 1920x1080 this gives 30 x 17 tiles, and the last tile row is
            // 1080 - 1024 = 56 pixels high.
            var tilesX = (width + Tile - 1) / Tile;
            var tilesY = (height + Tile - 1) / Tile;
            for (var ty = 0; ty < tilesY; ty++)
            {
                var y0 = ty * Tile;
                var th = Math.Min(Tile, height - y0);
                for (var tx = 0; tx < tilesX; tx++)
                {
                    var x0 = tx * Tile;
                    var tw = Math.Min(Tile, width - x0);
                    var changed = false;
                    // A tile stops being scanned at its first differing row.
                    for (var y = 0; y < th && !changed; y++) // SequenceEqual -> memcmp
                    {
                        var off = (y0 + y) * stride + x0 * 4;
                        if (!cur.AsSpan(off, tw * 4).SequenceEqual(prev.AsSpan(off, tw * 4)))
                            changed = true;
                    }
                    if (!changed) continue;
                    if (x0 < minX) minX = x0;
                    if (y0 < minY) minY = y0;
                    if (x0 + tw > maxX) maxX = x0 + tw;
                    if (y0 + th > maxY) maxY = y0 + th;
                }
            }
            // maxX stays -1 only when no tile changed. The buffers are not swapped then, so _prev
            // still holds an identical frame.
            if (maxX < 0) return null; // identical screen
            // The union is aligned to the 64px grid, except at the right and bottom edges, which
            // clip to width and height.
            r = Rectangle.FromLTRB(minX, minY, maxX, maxY);
        }

        var payload = EncodeRect(cur, stride, r, quality);
        // current becomes the previous frame for the next diff (swap, no copy)
        (_cur, _prev) = (_prev, _cur);
        _prevW = width;
        _prevH = height;
        return (r, payload);
    }

    /// <summary>
    /// Re-encode the previous full frame whole, for a keepalive when the screen
    /// is idle (the DXGI backend delivers no frames then, so without this the
    /// viewer would see nothing at all until the next screen change). Null = no
    /// valid previous frame at this size.
    /// </summary>
    public (Rectangle dirty, byte[] payload)? EncodeLast(int width, int height, int stride, long quality)
    {
        if (_prev is null || _prevW != width || _prevH != height)
            return null;
        var r = new Rectangle(0, 0, width, height);
        return (r, EncodeRect(_prev, stride, r, quality));
    }

    private byte[] EncodeRect(byte[] src, int stride, Rectangle rect, long quality)
    {
        // 32bppRgb ignores the fourth byte, so the source alpha does not affect the JPEG.
        using var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppRgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, rect.Width, rect.Height),
                              ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var y = 0; y < rect.Height; y++)
                Marshal.Copy(src, (rect.Y + y) * stride + rect.X * 4, bd.Scan0 + y * bd.Stride, rect.Width * 4);
        }
        finally
        {
            bmp.UnlockBits(bd);
        }

        // The initial capacity is a size guess: 1920x1080 gives 259200 bytes, with a floor of
        // 4096.
        using var ms = new MemoryStream(Math.Max(4096, rect.Width * rect.Height / 8));
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        bmp.Save(ms, _jpeg, ep);
        return ms.ToArray();
    }
}
