using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace DormeVia.Shared;

/// <summary>
/// Reports changes of the local clipboard text (WM_CLIPBOARDUPDATE on a hidden message window)
/// and puts the peer's text on the clipboard without sending it back. Use it on the UI thread.
/// </summary>
public sealed class ClipboardWatcher
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private HwndSource? _window;
    private string? _last;

    public event Action<string>? LocalTextChanged;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    public void Start()
    {
        if (_window != null) return;
        _last = TryGetText();
        // A message-only window (parent HWND_MESSAGE) receives the clipboard notifications.
        _window = new HwndSource(new HwndSourceParameters("ClipboardWatcher") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(Hook);
        AddClipboardFormatListener(_window.Handle);
    }

    public void Stop()
    {
        if (_window == null) return;
        RemoveClipboardFormatListener(_window.Handle);
        _window.RemoveHook(Hook);
        _window.Dispose();
        _window = null;
    }

    /// <summary>The peer's text; the change it causes is not sent back.</summary>
    public void SetFromRemote(string text)
    {
        _last = text;
        TrySetText(text);
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            var text = TryGetText();
            if (!string.IsNullOrEmpty(text) && text != _last)
            {
                _last = text;
                LocalTextChanged?.Invoke(text);
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>Puts text on the clipboard, retrying while another program holds it open.</summary>
    public static bool TrySetText(string text)
    {
        for (var i = 0; i < 10; i++)
        {
            try { Clipboard.SetDataObject(text, true); return true; }
            catch (COMException) { Thread.Sleep(50); }
        }
        return false;
    }

    private static string? TryGetText()
    {
        for (var i = 0; i < 5; i++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (COMException) { Thread.Sleep(30); }
        }
        return null;
    }
}
