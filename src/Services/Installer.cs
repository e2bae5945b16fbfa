using System;
using DormeVia.Host.Engine;
using Microsoft.Win32;

namespace DormeVia.Host.Services;

/// <summary>Start with Windows: the HKCU Run value that starts this program in the tray.</summary>
public static class Installer
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DormeVia";

    private static string Command => "\"" + ServiceControl.Exe + "\" --tray";

    public static bool AutoStartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void Enable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(ValueName, Command);
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        key?.DeleteValue(ValueName, false);
    }
}
