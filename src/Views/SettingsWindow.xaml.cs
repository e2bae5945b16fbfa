/*
 * A settings dialog for connection approval, the permanent password, starting with Windows and the
 * optional elevation service. Each control applies its own change as soon as it is clicked,
 * through App.Client, Installer or Engine.ServiceControl; there is no shared apply step.
 * Afterwards it rereads the real state through RefreshUnattended or RefreshService, so the
 * controls show what actually took effect. Service actions run elevated on a background thread and
 * report success or failure in ServiceStatus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DormeVia.Host.Services;
using System.Windows.Controls;

namespace DormeVia.Host.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        RequireAcceptBox.IsChecked = App.Config.RequireAccept;
        RefreshUnattended();
        RefreshService();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void RefreshUnattended()
    {
        var has = App.Config.HasPassword;
        UnattendedInfo.Text = has
            ? "A permanent password is set. A technician who enters it connects without anyone clicking Allow. Keep this program running (it lives in the tray; right-click the icon to exit)."
            : "Set a permanent password (at least 10 characters) so a technician can connect without anyone here clicking Allow.";
        RemovePwButton.Visibility = has ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SavePwButton.Content = has ? "Change" : "Set";
        AutoStartBox.IsChecked = Installer.AutoStartEnabled;
    }

    private void RefreshService()
    {
        // What is shown here is whether the service is running.
        var installed = Engine.ServiceControl.IsRunning;
        ServiceInfo.Text = installed
            ? "Installed permanently. Technicians can have administrator control without a prompt here when the box below is ticked, and after you click Allow on an elevation request."
            : "Not needed for normal support: administrator control is requested during the session and removes itself afterwards. Install this only if you want technicians to have administrator control with the permanent password, without anyone here clicking.";
        ServiceButton.Content = installed ? "Remove" : "Install";
        ServiceUnattendedBox.Visibility = installed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ServiceUnattendedBox.IsChecked = Engine.ServiceControl.UnattendedElevation;
    }

    private void SetServiceStatus(string text, bool error)
    {
        ServiceStatus.Text = text;
        ServiceStatus.Foreground = (System.Windows.Media.Brush)FindResource(error ? "BadBrush" : "GoodBrush");
    }

    private async void Service_Click(object sender, RoutedEventArgs e)
    {
        // The direction is taken from the state before the call: a running service means remove,
        // otherwise install.
        var installing = !Engine.ServiceControl.IsRunning;
        ServiceButton.IsEnabled = false;
        SetServiceStatus("Waiting for Windows to confirm...", false);
        // Task.Run keeps the window responsive while the Windows elevation prompt waits for an
        // answer; the button stays disabled meanwhile so a second click cannot start another run.
        var ok = await Task.Run(() => Engine.ServiceControl.RunElevated(installing ? "--install-service" : "--uninstall-service"));
        ServiceButton.IsEnabled = true;
        // RefreshService rereads the state before the message is set, so the button text matches
        // the outcome.
        RefreshService();
        SetServiceStatus(ok ? (installing ? "Installed and running." : "Removed.") : "That did not complete. Say Yes at the Windows prompt, and try again.", !ok);
    }

    private async void ServiceUnattended_Click(object sender, RoutedEventArgs e)
    {
        var on = ServiceUnattendedBox.IsChecked == true;
        // Only switching on asks for confirmation; declining unticks the box and runs nothing,
        // while switching off goes straight to the elevated run.
        if (on && MessageBox.Show(this,
                "With this on, a technician who connects with your permanent password can also control Windows security prompts and administrator programs, without anyone here clicking Allow.\n\nSwitch it on?",
                "LorreVel", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            ServiceUnattendedBox.IsChecked = false;
            return;
        }
        var ok = await Task.Run(() => Engine.ServiceControl.RunElevated(on ? "--unattended-elevation-on" : "--unattended-elevation-off"));
        // The refresh happens whether or not the run succeeded, which puts the box back to the
        // real setting after a failure or a refused prompt.
        RefreshService();
        if (!ok) SetServiceStatus("That did not complete. Say Yes at the Windows prompt, and try again.", true);
    }

    private void SetUnattendedStatus(string text, bool error)
    {
        UnattendedStatus.Text = text;
        UnattendedStatus.Foreground = (System.Windows.Media.Brush)FindResource(error ? "BadBrush" : "GoodBrush");
    }

    private void SavePw_Click(object sender, RoutedEventArgs e)
    {
        var pw = PwBox.Password;
        // A 9-character password is rejected and nothing is saved; one of exactly 10 characters is
        // accepted.
        if (pw.Length < 10) { SetUnattendedStatus("Use at least 10 characters.", true); return; }
        App.Client.SetPermanentPassword(pw);
        // The field is cleared once the password is saved. If the program does not start with
        // Windows, the status line adds a reminder, because unattended access needs it running.
        PwBox.Clear();
        RefreshUnattended();
        SetUnattendedStatus(Installer.AutoStartEnabled
            ? "Password saved."
            : "Password saved. Tick the box below so this program starts with Windows.", false);
    }

    private void RemovePw_Click(object sender, RoutedEventArgs e)
    {
        // Passing null removes the password, and RefreshUnattended then switches the text and
        // hides the Remove button.
        App.Client.SetPermanentPassword(null);
        RefreshUnattended();
        SetUnattendedStatus("Password removed.", false);
    }

    private void AutoStart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (AutoStartBox.IsChecked == true) Installer.Enable();
            else Installer.Disable();
            SetUnattendedStatus(AutoStartBox.IsChecked == true
                ? "Done. It will start with Windows, hidden in the tray."
                : "It will no longer start with Windows.", false);
        }
        catch (Exception ex)
        {
            // On failure the box is reset to Installer's real state, so it never shows a change
            // that did not happen.
            AutoStartBox.IsChecked = Installer.AutoStartEnabled;
            SetUnattendedStatus($"Could not change this: {ex.Message}", true);
        }
    }

    private void RequireAccept_Click(object sender, RoutedEventArgs e)
    {
        var on = RequireAcceptBox.IsChecked == true;
        // This is applied straight away, with no confirmation.
        App.Client.SetRequireAccept(on);
    }
}
