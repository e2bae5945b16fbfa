using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DormeVia.Host.Services;

/// <summary>
/// Detects the secure desktops (User Account Control prompt, Ctrl+Alt+Del screen).
/// </summary>
public static class DesktopGuard
{
    private const uint DESKTOP_READOBJECTS = 1;
    private const int UOI_NAME = 2;

    private static DateTime _checkedAt = DateTime.MinValue;
    private static bool _promptRunning;

    /// <summary>
    /// A User Account Control prompt or the logon screen is up right now. Cheap enough
    /// to call every frame.
    /// </summary>
    public static bool PromptProcessActive()
    {
        // Cached: this runs on the capture thread every frame, and enumerating
        // processes that often is enough to add a frame of latency all by itself.
        if ((DateTime.UtcNow - _checkedAt).TotalMilliseconds < 200)
            return _promptRunning;
        _checkedAt = DateTime.UtcNow;
        // Both process names are checked on every refresh, and the result stays in the cache for
        // the next 200 ms even when it is stale.
        _promptRunning = Exists("consent") || Exists("LogonUI");
        return _promptRunning;
    }

    private static bool Exists(string name)
    {
        try
        {
            var found = Process.GetProcessesByName(name);
            var any = found.Length > 0;
            // Each Process returned holds a handle, so they are disposed even though only the
            // count is used.
            foreach (var process in found) process.Dispose();
            return any;
        }
        catch { return false; }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr obj, int index, byte[] info, uint length, out uint needed);

    /// <summary>
    /// True while the input desktop is not the normal "Default" one. If the input
    /// desktop cannot be opened at all, it counts as secure; if its name cannot be
    /// read, it does not.
    /// </summary>
    public static bool IsSecure()
    {
        // Read access is enough to query the name; asking for more could fail on secure desktops
        // for a different reason.
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == IntPtr.Zero)
            return true; // cannot tell, assume the worst
        try
        {
            var buffer = new byte[512];
            // A failed query or a name shorter than one UTF-16 character is treated as not secure,
            // the opposite of the open failure above.
            if (!GetUserObjectInformation(desktop, UOI_NAME, buffer, (uint)buffer.Length, out var needed)
                || needed < 2)
                return false;
            // The needed length in bytes includes the terminator, so trailing nulls are trimmed;
            // "Default" comes back as 16 bytes.
            var name = Encoding.Unicode.GetString(buffer, 0, (int)needed).TrimEnd('\0');
            return !name.Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Runs on every path after a successful open, so the desktop handle never leaks.
            CloseDesktop(desktop);
        }
    }
}
