using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace DormeVia.Host.Services;

/// <summary>
/// A non-elevated host cannot see or click elevated windows (Task Manager,
/// UAC prompts, anything launched as admin) — the integrity-level wall. The
/// only way through is to run elevated ourselves, via a relaunch with the
/// UAC prompt.
/// </summary>
public static class Elevation
{
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                // Any failure reading the identity counts as not elevated.
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Relaunch elevated, passing ticket, id and token on (--resume) so the new
    /// process can take over the session. Returns null if the relaunch was
    /// kicked off (this process should exit), or an error reason — "cancelled"
    /// means the UAC dialog was dismissed.
    /// </summary>
    public static string? RelaunchAsAdmin(string ticket, string id, string token)
    {
        try
        {
            // The same executable is relaunched.
            var exe = Process.GetCurrentProcess().MainModule!.FileName!;
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = true, // required for the runas verb
                Verb = "runas",
                Arguments = $"--tray --resume {Quote(ticket)} --id {Quote(id)} --token {Quote(token)}",
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            Process.Start(psi);
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            // 1223 is the code raised when the UAC dialog is declined.
            return "cancelled";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    // Quotes one command-line argument so it always arrives as exactly one argument.
    private static string Quote(string? value)
    {
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var ch in value ?? "")
        {
            // Backslashes are counted because they only need escaping when a quote or the closing
            // quote follows them.
            if (ch == '\\')
            {
                slashes++;
                sb.Append(ch);
                continue;
            }
            if (ch == '"')
                sb.Append('\\', slashes + 1);
            slashes = 0;
            sb.Append(ch);
        }
        // Trailing backslashes are doubled so the closing quote is not escaped. C:\dir\ becomes
        // "C:\dir\\". Null yields "".
        sb.Append('\\', slashes);
        sb.Append('"');
        return sb.ToString();
    }
}
