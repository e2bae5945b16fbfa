using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DormeVia.Host.Engine;

/// <summary>
/// The administrator service: its state, its install and removal, the unattended-elevation setting,
/// and the requests that start and stop its elevated engine.
/// </summary>
public static class ServiceControl
{
    public const string ServiceName = "DormeViaAdmin";
    internal const string ControlPipe = "DormeVia.Admin";
    private const string PolicyKey = @"SOFTWARE\DormeVia";
    private const string PolicyValue = "UnattendedElevation";

    internal static string Exe => Process.GetCurrentProcess().MainModule!.FileName!;

    /// <summary>The service is installed and running.</summary>
    public static bool IsRunning
    {
        get
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Unattended sessions may elevate by themselves. Only --unattended-elevation-on/off write it.</summary>
    public static bool UnattendedElevation
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
                return key?.GetValue(PolicyValue) is int v && v == 1;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Runs this program elevated with the arguments and waits. False when the prompt is declined or it fails.</summary>
    public static bool RunElevated(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = true, Verb = "runas" });
            if (p == null) return false;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
    }

    /// <summary>Asks the service to start the engine; its pipe name and key, or null.</summary>
    public static (string Pipe, string Key)? StartEngine()
    {
        var answer = Ask("start")?.Split(' ');
        return answer is { Length: 2 } ? (answer[0], answer[1]) : null;
    }

    public static void StopEngine() => Ask("stop");

    private static string? Ask(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", ControlPipe, PipeDirection.InOut);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            using var reader = new StreamReader(pipe);
            writer.WriteLine(command);
            return reader.ReadLine();
        }
        catch (Exception) { return null; }
    }

    /// <summary>A pipe that the logged-on user may open, whoever serves it.</summary>
    internal static NamedPipeServerStream CreatePipe(string name)
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
    }

    // --- the command-line modes, run elevated; each returns the exit code ---

    /// <summary>--install-service [--temp]: a temporary service starts on demand and removes itself after its engine.</summary>
    public static int Install(bool temp)
    {
        // sc.exe takes the quoted program path inside a quoted binPath value.
        var bin = ("\"" + Exe + "\" --service" + (temp ? " --temp" : "")).Replace("\"", "\\\"");
        var start = temp ? "demand" : "auto";
        var exists = Sc("query " + ServiceName) == 0;
        // An installed service is made permanent by a permanent install, never temporary by a temporary one.
        var made = exists
            ? temp ? 0 : Sc($"config {ServiceName} binPath= \"{bin}\" start= {start}")
            : Sc($"create {ServiceName} binPath= \"{bin}\" start= {start} obj= LocalSystem DisplayName= \"DormeVia administrator service\"");
        if (made != 0) return 1;
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status != ServiceControllerStatus.Running) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            return 0;
        }
        catch (Exception) { return 1; }
    }

    /// <summary>--uninstall-service: stops and deletes the service.</summary>
    public static int Uninstall()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }
        catch (Exception) { }
        return Sc("delete " + ServiceName) == 0 ? 0 : 1;
    }

    /// <summary>--unattended-elevation-on / --unattended-elevation-off.</summary>
    public static int SetUnattendedElevation(bool on)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(PolicyKey);
            key.SetValue(PolicyValue, on ? 1 : 0, RegistryValueKind.DWord);
            return 0;
        }
        catch (Exception) { return 1; }
    }

    internal static int Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true })!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
