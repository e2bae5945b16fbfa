using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using DormeVia.Host.Services;
using DormeVia.Host.Views;
using Forms = System.Windows.Forms;

namespace DormeVia.Host;

public partial class App : Application
{
    public static HostConfig Config { get; } = HostConfig.Load(HostConfig.DefaultPath);
    /// <summary>The one client that Settings and the windows all change.</summary>
    public static HostClient Client { get; } = new HostClient(Config);
    /// <summary>Set once the person chose Exit, so closing the window really ends the program.</summary>
    public static bool Exiting { get; private set; }
    /// <summary>With a permanent password set the program lives on in the tray when its window closes.</summary>
    public static bool KeepRunning => Config.HasPassword;

    private static readonly CancellationTokenSource Running = new();
    private static Forms.NotifyIcon? _tray;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var args = e.Args;
        string? ticket = null;
        var tray = false;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--tray": tray = true; break;
                case "--id" when value != null: Config.Id = value; i++; break;
                case "--token" when value != null: Config.Token = value; i++; break;
                case "--resume" when value != null: ticket = value; i++; break;
            }
        }
        if (ticket != null) Client.UseResumeTicket(ticket);

        // Created in every case: its constructor subscribes to the client, so prompts appear while it is hidden.
        var window = new MainWindow();
        MainWindow = window;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, delegate { ShowWindow(); });
        menu.Items.Add("Exit", null, delegate { ExitApp(); });
        _tray = new Forms.NotifyIcon { Icon = SystemIcons.Application, Text = "Remote support", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += delegate { ShowWindow(); };
        if (!tray) window.Show();

        _ = Client.RunAsync(Running.Token);
    }

    private static void ShowWindow()
    {
        var window = Current.MainWindow;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public static void ExitApp()
    {
        Exiting = true;
        Running.Cancel();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        Current.Shutdown();
    }
}
