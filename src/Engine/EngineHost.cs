/*
 * Serves a binary request-and-answer protocol over a single pipe connection. After the key check,
 * each request is a one-byte op followed by its fields, and each answer is flushed before the next
 * op is read. Before any op is handled, the thread moves to the current input desktop, so capture
 * and injection follow desktop switches. One GdiCapture is kept between requests and rebuilt only
 * when the chosen monitor's bounds change, and both input and capture are released however the
 * loop ends.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using DormeVia.Host.Services;
using DormeVia.Protocol;

namespace DormeVia.Host.Engine;

/// <summary>
/// The elevated engine (--engine &lt;pipe&gt; &lt;key&gt;): serves one client, which must send the key
/// first, then captures and injects input on the current input desktop on its behalf. It ends when
/// the pipe closes.
/// </summary>
public static class EngineHost
{
    /// <summary>
    /// Op codes shared with PipeCapture, which writes them; any other byte ends the engine with
    /// exit code 1.
    /// </summary>
    internal const byte OpCapture = 1, OpInput = 2, OpRelease = 3;

    public static int Run(string pipeName, string key)
    {
        using var pipe = ServiceControl.CreatePipe(pipeName);
        pipe.WaitForConnection();
        var reader = new BinaryReader(pipe);
        var writer = new BinaryWriter(pipe);
        var input = new InputInjector();
        GdiCapture? capture = null;
        var captureBounds = Rectangle.Empty;
        try
        {
            // A wrong key ends the session at once with exit code 1 and no reply, so the client's
            // ReadBoolean fails on the closed pipe.
            if (reader.ReadString() != key) return 1;
            writer.Write(true);
            writer.Flush();
            while (true)
            {
                var op = reader.ReadByte();
                FollowInputDesktop();
                switch (op)
                {
                    case OpCapture:
                        var mon = reader.ReadInt32();
                        var full = reader.ReadBoolean();
                        var quality = reader.ReadInt64();
                        var mons = MonitorList.Get();
                        // Null means no picture: either there are no monitors or the capture
                        // returned nothing.
                        var result = ((Rectangle, byte[])?)null;
                        if (mons.Count > 0)
                        {
                            // An out-of-range index is clamped; for example, monitor 5 with two
                            // monitors captures monitor 1, and -1 captures monitor 0.
                            var bounds = mons[Math.Clamp(mon, 0, mons.Count - 1)].Bounds;
                            if (capture == null || bounds != captureBounds)
                            {
                                capture?.Dispose();
                                capture = new GdiCapture(bounds);
                                captureBounds = bounds;
                                // After a new capture object is made, the first capture is forced
                                // to be full, whatever the client asked for.
                                full = true;
                            }
                            result = capture.Capture(full, quality);
                        }
                        // The answer is a bool and, when true, the dirty rectangle as four int32
                        // values, then the JPEG length and its bytes, in the same order
                        // PipeCapture.Capture reads them.
                        writer.Write(result != null);
                        if (result != null)
                        {
                            var (r, jpeg) = result.Value;
                            writer.Write(r.X); writer.Write(r.Y); writer.Write(r.Width); writer.Write(r.Height);
                            writer.Write(jpeg.Length);
                            writer.Write(jpeg);
                        }
                        break;
                    case OpInput:
                        var msg = Wire.Unpack<InputMsg>(reader.ReadBytes(reader.ReadInt32()));
                        var list = MonitorList.Get();
                        // Input for a monitor that no longer exists is dropped but still
                        // acknowledged, so the client's read stays in step.
                        if (msg.Mon >= 0 && msg.Mon < list.Count) input.Apply(msg, list[msg.Mon].Bounds);
                        writer.Write(true);
                        break;
                    case OpRelease:
                        input.ReleaseAll();
                        writer.Write(true);
                        break;
                    default:
                        // An unknown op means the stream is out of step, so the engine quits
                        // instead of reading further.
                        return 1;
                }
                writer.Flush();
            }
        }
        catch (EndOfStreamException) { return 0; }
        catch (IOException) { return 0; }
        finally
        {
            // ReleaseAll runs on every way out, including a wrong key, an unknown op or a closed
            // pipe.
            input.ReleaseAll();
            capture?.Dispose();
        }
    }

    private const uint GENERIC_ALL = 0x10000000;
    /// <summary>
    /// The desktop handle this thread is set to; it stays open while in use and is closed when
    /// replaced.
    /// </summary>
    private static IntPtr _desktop;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr desktop);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr desktop);

    /// <summary>Moves this thread to the desktop that takes input now, so UAC prompts are seen and clicked.</summary>
    private static void FollowInputDesktop()
    {
        // The input desktop is opened again on every request, because it can change between
        // requests.
        var desktop = OpenInputDesktop(0, false, GENERIC_ALL);
        if (desktop == IntPtr.Zero) return;
        // The previous handle is closed only after the switch succeeds; if SetThreadDesktop fails,
        // the new handle is closed and the thread stays where it was.
        if (SetThreadDesktop(desktop))
        {
            if (_desktop != IntPtr.Zero) CloseDesktop(_desktop);
            _desktop = desktop;
        }
        else CloseDesktop(desktop);
    }
}
