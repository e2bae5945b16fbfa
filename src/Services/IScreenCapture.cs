using System;
using System.Drawing;

namespace DormeVia.Host.Services;

/// <summary>One way of grabbing one monitor: returns the dirty rectangle and its JPEG, or null when nothing changed.</summary>
public interface IScreenCapture : IDisposable
{
    string Backend { get; }
    /// <summary>The source can deliver nothing more; it must be replaced.</summary>
    bool Lost { get; }
    /// <summary>The last grab failed (it may work again).</summary>
    bool Failing { get; }
    (Rectangle dirty, byte[] payload)? Capture(bool full, long quality);
}
