/*
 * Captures one monitor on each call by copying the screen into a reused 32-bit bitmap, moving its
 * locked pixels into the shared encoder's buffer, and letting FrameDiffEncoder diff them against
 * the previous frame and JPEG-encode the changed region.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DormeVia.Host.Services;

/// <summary>
/// GDI CopyFromScreen capture of one monitor. Always a full-frame diff:
/// CopyFromScreen offers no dirty information.
/// </summary>
public sealed class GdiCapture : IScreenCapture, IDisposable
{
    private readonly Rectangle _bounds;
    private readonly Bitmap _bmp;
    private readonly FrameDiffEncoder _enc = new();

    public GdiCapture(Rectangle bounds)
    {
        _bounds = bounds;
        _bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
    }

    public string Backend => "GDI";

    /// <summary>
    /// Never lost, so the caller keeps calling this backend; only Failing signals trouble.
    /// </summary>
    public bool Lost => false;
    public bool Failing { get; private set; }

    public (Rectangle dirty, byte[] payload)? Capture(bool full, long quality)
    {
        try
        {
            using (var g = Graphics.FromImage(_bmp))
                g.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size, CopyPixelOperation.SourceCopy);
            // Failing tracks just the latest copy: one good copy clears an earlier failure.
            Failing = false;
        }
        catch
        {
            // Screen copy failed: report it and skip this frame.
            Failing = true;
            return null;
        }
        var bd = _bmp.LockBits(new Rectangle(Point.Empty, _bounds.Size),
                               ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int stride;
        try
        {
            // The bitmap's own row pitch sizes the buffer and is passed to Process, so the diff's
            // row offsets match the copied layout.
            stride = bd.Stride;
            var buf = _enc.Buffer(stride * _bounds.Height);
            Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
        }
        finally
        {
            _bmp.UnlockBits(bd);
        }
        return _enc.Process(_bounds.Width, _bounds.Height, stride, full, quality);
    }

    public void Dispose() => _bmp.Dispose();
}
