/*
 * Runs a background loop that answers one control-pipe client at a time and keeps at most one
 * engine process in _engine, guarded by _lock. A start request first ends any current engine. It
 * then makes a fresh pipe name and a random key, launches the engine with both on its command
 * line, and returns them so the caller can connect. Every engine end, whether killed or exited on
 * its own, passes through EngineEnded. That method clears the field only if it still names that
 * process, and a temporary service deletes and stops itself there unless _stopping is already set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;

namespace DormeVia.Host.Engine;

/// <summary>
/// The Windows service (--service, LocalSystem). Its control pipe takes "start", which launches the
/// engine in the active console session with the service's own token and answers its pipe name and
/// key, and "stop", which ends it. A temporary service removes itself once its engine has ended.
/// </summary>
public sealed class AdminService : ServiceBase
{
    private readonly bool _temp;
    private readonly object _lock = new();
    /// <summary>
    /// The engine launched last, or null when none runs; read and swapped only under _lock, because
    /// the Exited callback runs on another thread.
    /// </summary>
    private Process? _engine;
    /// <summary>
    /// Set by OnStop or by a temporary service's self-removal; it ends the Serve loop after its
    /// current connection and keeps EngineEnded from deleting the service again.
    /// </summary>
    private volatile bool _stopping;

    public AdminService(bool temp)
    {
        _temp = temp;
        ServiceName = ServiceControl.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        // Serving runs on its own background thread so that OnStart returns to the service
        // controller while WaitForConnection blocks.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    protected override void OnStop()
    {
        _stopping = true;
        EndEngine();
    }

    private void Serve()
    {
        while (!_stopping)
        {
            try
            {
                // A new pipe instance is made for each request: it allows one instance, serves one
                // line, and is disposed before the next pass creates another.
                using var pipe = ServiceControl.CreatePipe(ServiceControl.ControlPipe);
                pipe.WaitForConnection();
                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                // An unknown command, or a client that disconnects before writing (ReadLine gives
                // null), gets no reply; an IOException from a broken client only ends that pass
                // and the loop waits again.
                switch (reader.ReadLine())
                {
                    case "start":
                        // An empty line tells the client the launch failed;
                        // ServiceControl.StartEngine then finds fewer than two parts and returns
                        // null.
                        writer.WriteLine(StartEngine() ?? "");
                        break;
                    case "stop":
                        EndEngine();
                        writer.WriteLine("ok");
                        break;
                }
            }
            catch (IOException) { }
        }
    }

    private string? StartEngine()
    {
        // Only one engine exists at a time, so an earlier one is killed before a new key is
        // issued.
        EndEngine();
        // The pipe name is unique per launch, and the 24 random bytes become a 48-character hex
        // key that the engine demands as the first message before it serves anything.
        var pipe = "DormeVia.Engine." + Guid.NewGuid().ToString("N");
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var process = LaunchInConsoleSession($"\"{ServiceControl.Exe}\" --engine {pipe} {key}");
        if (process == null) return null;
        lock (_lock) _engine = process;
        // Subscribed before raising is enabled, so an engine that has already ended is still heard.
        process.Exited += delegate { EngineEnded(process); };
        process.EnableRaisingEvents = true;
        // Answered as the single line "pipe key"; neither part contains a space, so splitting on a
        // space gives exactly two parts.
        return pipe + " " + key;
    }

    private void EndEngine()
    {
        Process? p;
        lock (_lock) { p = _engine; _engine = null; }
        if (p == null) return;
        // Any failure to kill is ignored, and the engine is treated as ended either way.
        try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        // This is called directly as well as through Exited, so EngineEnded can run twice for one
        // process; on the second run the reference check and the early return make it harmless.
        EngineEnded(p);
    }

    private void EngineEnded(Process p)
    {
        // The field is cleared only if no newer engine has replaced this one, so a late Exited
        // from a killed engine cannot drop its successor.
        lock (_lock) if (ReferenceEquals(_engine, p)) _engine = null;
        if (!_temp || _stopping) return;
        // A temporary service has served its session: it deletes itself, then stops.
        _stopping = true;
        ServiceControl.Sc("delete " + ServiceName);
        // Stop runs on its own thread so this caller returns without waiting for the service to
        // stop; the OnStop that follows finds _stopping already set.
        new Thread(Stop).Start();
    }

    // --- launching the engine into the user's session with this service's token ---

    private const uint TOKEN_ALL_ACCESS = 0xF01FF, MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint CREATE_NO_WINDOW = 0x08000000, CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, string commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory, ref STARTUPINFO startup, out PROCESS_INFORMATION info);

    private static Process? LaunchInConsoleSession(string commandLine)
    {
        var session = WTSGetActiveConsoleSessionId();
        // No session is attached to the physical console, so there is no user desktop to launch
        // into.
        if (session == 0xFFFFFFFF) return null;
        IntPtr own = IntPtr.Zero, dup = IntPtr.Zero;
        try
        {
            // The service's own token is duplicated as a primary token and moved to the console
            // session, so the engine runs under the service account but in the user's session. Any
            // failed step throws, and the launch returns null.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out own)
                || !DuplicateTokenEx(own, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dup)
                || !SetTokenInformation(dup, TokenSessionId, ref session, sizeof(uint)))
                throw new Win32Exception();
            // Points the new process at the interactive window station's default desktop.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(dup, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, IntPtr.Zero, null, ref si, out var pi))
                throw new Win32Exception();
            // Only the process id is kept: the thread handle is closed at once, and the raw
            // process handle is closed after a Process object has been opened by id.
            CloseHandle(pi.hThread);
            try { return Process.GetProcessById(pi.dwProcessId); }
            finally { CloseHandle(pi.hProcess); }
        }
        catch (Win32Exception) { return null; }
        finally
        {
            // Both token handles are closed on every path, whether the launch succeeded or failed.
            if (own != IntPtr.Zero) CloseHandle(own);
            if (dup != IntPtr.Zero) CloseHandle(dup);
        }
    }
}
