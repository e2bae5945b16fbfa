/*
 * Picks the process's role from the first argument: the administrator service, the elevated
 * engine, one of the elevated setup commands that returns an exit code, or otherwise the desktop
 * app.
 */
using System;
using System.ServiceProcess;
using DormeVia.Host.Engine;

namespace DormeVia.Host;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Looks at every position, so --temp counts wherever it appears after the mode.
        bool Has(string flag) => Array.IndexOf(args, flag) >= 0;
        switch (args.Length > 0 ? args[0] : "")
        {
            case "--service":
                ServiceBase.Run(new AdminService(Has("--temp")));
                return 0;
            // The engine needs a pipe name and a key; with fewer arguments the switch falls
            // through and the desktop app starts.
            case "--engine" when args.Length >= 3:
                return EngineHost.Run(args[1], args[2]);
            case "--install-service":
                return ServiceControl.Install(Has("--temp"));
            case "--uninstall-service":
                return ServiceControl.Uninstall();
            case "--unattended-elevation-on":
                return ServiceControl.SetUnattendedElevation(true);
            case "--unattended-elevation-off":
                return ServiceControl.SetUnattendedElevation(false);
        }
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
