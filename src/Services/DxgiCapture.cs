using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using D3D = SharpDX.Direct3D11;
using DXGI = SharpDX.DXGI;

namespace DormeVia.Host.Services;

/// <summary>
/// DXGI Desktop Duplication capture of one monitor. Each acquired frame is
/// copied into a CPU-readable staging texture and handed to the shared
/// 64px tile diff + JPEG encoder.
///
/// Once the duplication session is lost (or delivers a surface format it
/// cannot handle) the backend reports Failing and captures nothing more.
/// </summary>
public sealed class DxgiCapture : IScreenCapture, IDisposable
{
    /// <summary>
    /// Tightly packed frame size; every buffer handed to the encoder uses a stride of _w * 4 bytes.
    /// </summary>
    private readonly int _w, _h;

    private readonly D3D.Device _device;
    private readonly DXGI.OutputDuplication _dup;
    private readonly D3D.Texture2D _staging;
    private readonly FrameDiffEncoder _enc = new();

    public string Backend => "DXGI";

    /// <summary>The duplication session is unrecoverable (display change, ...).</summary>
    public bool Lost { get; private set; }

    /// <summary>Same as Lost: this backend can no longer deliver frames.</summary>
    public bool Failing => Lost;

    public bool Unsupported { get; private set; }

    public DxgiCapture(Rectangle bounds)
    {
        _w = bounds.Width;
        _h = bounds.Height;

        // Find the DXGI output whose desktop rect matches this GDI monitor;
        // rotated outputs are skipped.
        using var factory = new DXGI.Factory1();
        DXGI.Adapter1? adapter = null;
        DXGI.Output? output = null;
        // The outer loop stops at the first adapter that owns a matching output.
        for (var a = 0; a < factory.GetAdapterCount1() && output is null; a++)
        {
            var ad = factory.GetAdapter1(a);
            for (var o = 0; o < ad.GetOutputCount(); o++)
            {
                var op = ad.GetOutput(o);
                var d = op.Description;
                var r = d.DesktopBounds;
                // Only an unrotated output whose origin and size equal the GDI monitor rect is
                // accepted. With no match, the constructor throws below.
                if (d.Rotation is not (DXGI.DisplayModeRotation.Identity or DXGI.DisplayModeRotation.Unspecified) ||
                    r.Left != bounds.Left || r.Top != bounds.Top
                    || r.Right - r.Left != bounds.Width || r.Bottom - r.Top != bounds.Height)
                {
                    op.Dispose();
                    continue;
                }
                adapter = ad;
                output = op;
                break;
            }
            // The adapter is kept only when it owns the chosen output; every other adapter is
            // disposed here.
            if (output is null)
                ad.Dispose();
        }
        if (adapter is null || output is null)
            throw new InvalidOperationException("No matching DXGI output for this monitor.");

        try
        {
            _device = new D3D.Device(adapter, D3D.DeviceCreationFlags.BgraSupport);
            using var o1 = output.QueryInterface<DXGI.Output1>();
            _dup = o1.DuplicateOutput(_device);
        }
        finally
        {
            // Both are released whether device or duplication creation succeeds or throws.
            output.Dispose();
            adapter.Dispose();
        }

        // Must match the acquired desktop surface exactly (BGRA, _w x _h) for CopyResource;
        // Capture checks this before copying.
        _staging = new D3D.Texture2D(_device, new D3D.Texture2DDescription
        {
            Width = _w,
            Height = _h,
            MipLevels = 1,
            ArraySize = 1,
            Format = DXGI.Format.B8G8R8A8_UNorm,
            SampleDescription = new DXGI.SampleDescription(1, 0),
            Usage = D3D.ResourceUsage.Staging,
            BindFlags = D3D.BindFlags.None,
            CpuAccessFlags = D3D.CpuAccessFlags.Read,
            OptionFlags = D3D.ResourceOptionFlags.None,
        });
    }

    public (Rectangle dirty, byte[] payload)? Capture(bool full, long quality)
    {
        if (Lost)
            return null;

        // Block up to one frame interval (longer when a full frame is wanted):
        // this also paces the frame loop.
        var hr = _dup.TryAcquireNextFrame(full ? 50 : 16, out var info, out var resource);
        if (hr.Failure)
        {
            // A timeout is not a failure. A full request re-sends the last frame, or null when
            // there is no previous frame at this size.
            if (hr.Code == DXGI.ResultCode.WaitTimeout.Result.Code)
                return full ? _enc.EncodeLast(_w, _h, _w * 4, quality) : null; // static screen: nothing changed
            // Any other acquire error is treated as permanent for this instance.
            Lost = true;
            return null;
        }

        try
        {
            // A frame arrived but the desktop image did not change (e.g. only
            // the cursor moved) and nobody asked for a full frame.
            if (info.LastPresentTime == 0 && !full)
                return null;

            using var tex = resource.QueryInterface<D3D.Texture2D>();
            var td = tex.Description;
            if (td.Format != DXGI.Format.B8G8R8A8_UNorm || td.Width != _w || td.Height != _h)
            {
                // Surface format or size the staging texture cannot take:
                // give up on this session so another backend can take over.
                Unsupported = true;
                Lost = true;
                return null;
            }

            var ctx = _device.ImmediateContext;
            ctx.CopyResource(tex, _staging);
            var map = ctx.MapSubresource(_staging, 0, D3D.MapMode.Read, D3D.MapFlags.None);
            try
            {
                // RowPitch can exceed the packed row width, so rows are copied one by one. For
                // example, a width of 1920 gives 7680 bytes per packed row.
                var stride = _w * 4;
                var buf = _enc.Buffer(stride * _h);
                for (var y = 0; y < _h; y++)
                    Marshal.Copy(IntPtr.Add(map.DataPointer, y * map.RowPitch), buf, y * stride, stride);
            }
            finally
            {
                ctx.UnmapSubresource(_staging, 0);
            }
            return _enc.Process(_w, _h, _w * 4, full, quality);
        }
        finally
        {
            // ReleaseFrame runs after every successful acquire, including the early returns above.
            // Otherwise the next TryAcquireNextFrame would not get a new frame.
            resource?.Dispose();
            _dup.ReleaseFrame();
        }
    }

    public void Dispose()
    {
        _staging.Dispose();
        _dup.Dispose();
        _device.Dispose();
    }
}
