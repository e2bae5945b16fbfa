/*
 * Drives the main status window and the session pop-ups from events raised by App.Client. Each
 * event is handed to the UI thread, where it either refreshes the status display or opens,
 * replaces or closes the accept prompt, the elevation prompt, the session banner and the clipboard
 * watcher. Each of these is held in a single field, and a newer one closes the older one first. A
 * session ending tears all of them down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DormeVia.Host.Services;
using DormeVia.Shared;

namespace DormeVia.Host.Views;

public partial class MainWindow : Window
{
    private AcceptWindow? _accept;
    private SessionBanner? _banner;
    private ElevateWindow? _elevate;

    public MainWindow()
    {
        InitializeComponent();
        var client = App.Client;
        // Every client event goes through Dispatcher.InvokeAsync because WPF controls may only be
        // touched on the thread that owns them.
        client.Changed += () => Dispatcher.InvokeAsync(Refresh);
        client.AcceptRequested += r => Dispatcher.InvokeAsync(() => ShowAccept(r));
        client.SessionStarted += name => Dispatcher.InvokeAsync(() => ShowBanner(name));
        client.SessionEnded += _ => Dispatcher.InvokeAsync(HideSessionUi);
        client.ElevationRequested += who => Dispatcher.InvokeAsync(() => ShowElevate(who));
        // Outside a session _clip and _banner are null, so clipboard and transfer events do
        // nothing.
        client.ClipboardReceived += text => Dispatcher.InvokeAsync(() => _clip?.SetFromRemote(text));
        client.TransferStatus += (text, path) => Dispatcher.InvokeAsync(() => _banner?.SetTransfer(text, path));
        VersionText.Text = "Version " + HostClient.AppVersion;
        Closing += OnClosing;
        Refresh();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing the window keeps the app running in the tray, like every remote desktop,
        // unless the person actually chose Exit from the tray menu.
        if (App.Exiting) return;
        // Cancelling the close and hiding keeps this window object alive so it can be shown again
        // later.
        if (App.KeepRunning)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        App.ExitApp();
    }

    private void Refresh()
    {
        var client = App.Client;
        // Session state takes priority over connection state, so the dot shows the accent colour
        // for as long as a session is active.
        var (dot, text) = client.SessionActive
            ? ((System.Windows.Media.Brush)FindResource("AccentBrush"), "In a support session")
            : client.State switch
            {
                HostState.Online => ((System.Windows.Media.Brush)FindResource("GoodBrush"), "Ready, waiting for your technician"),
                HostState.Connecting => ((System.Windows.Media.Brush)FindResource("WarnBrush"), "Connecting..."),
                _ => ((System.Windows.Media.Brush)FindResource("BadBrush"), "Offline, retrying"),
            };
        StatusDot.Fill = dot;
        StatusText.Text = text;
        ErrorText.Text = client.LastError ?? "";
        // The error line stays hidden while Online even if LastError still holds a message, so an
        // old failure never shows next to "Ready".
        ErrorText.Visibility = string.IsNullOrEmpty(client.LastError) || client.State == HostState.Online
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        VersionText.Text = "Version " + HostClient.AppVersion
            + (Elevation.IsElevated ? "  ·  administrator" : "")
            + (client.SessionActive && client.CaptureBackend != "" ? $"  ·  capture: {client.CaptureBackend}" : "");
        // The Id is split into groups of three, e.g. "123456789" shows as "123 456 789"; this
        // needs at least six characters.
        IdText.Text = string.IsNullOrEmpty(client.Id) ? "--- --- ---" : $"{client.Id.Substring(0, 3)} {client.Id.Substring(3, 3)} {client.Id.Substring(6)}";
        // The PIN is shown only while Online, as its first three characters and then the rest,
        // e.g. "123456" becomes "123 456".
        PinText.Text = client.State == HostState.Online ? $"{client.Pin.Substring(0, 3)} {client.Pin.Substring(3)}" : "------";
    }

    private ClipboardWatcher? _clip;

    private void ShowAccept(Protocol.AcceptRequestMsg r)
    {
        _accept?.Close();
        // The local variable pins this window, so a late answer never closes or clears a newer
        // request's window.
        var window = _accept = new AcceptWindow(r.ViewerName, r.ViewerCompany, r.ViewerIp);
        // The window stays open until RespondAsync has finished, and only then closes.
        window.Decided += async allowed =>
        {
            await App.Client.RespondAsync(r.SessionId, allowed);
            window.Close();
            if (ReferenceEquals(_accept, window)) _accept = null;
        };
        window.Show();
        window.Activate();
    }

    private void ShowBanner(string name)
    {
        // A session that has started replaces any pending accept prompt, so that prompt is closed
        // along with any earlier banner.
        _accept?.Close();
        _accept = null;
        _banner?.Close();
        _banner = new SessionBanner(name);
        _banner.DisconnectClicked += async () => await App.Client.EndSessionAsync();
        _banner.SendFileClicked += PickAndSendFile;
        _banner.Show();

        // Clipboard both ways for the duration of the session only.
        _clip?.Stop();
        _clip = new ClipboardWatcher();
        _clip.LocalTextChanged += text => _ = App.Client.SendClipboardAsync(text);
        _clip.Start();
    }

    private void ShowElevate(string who)
    {
        _elevate?.Close();
        var window = _elevate = new ElevateWindow(who);
        window.Decided += async allowed =>
        {
            // Unlike the accept prompt, this window closes before the answer is sent, so it
            // disappears at once even if the call is slow.
            window.Close();
            if (ReferenceEquals(_elevate, window)) _elevate = null;
            if (allowed) await App.Client.ApproveElevationAsync();
            else await App.Client.DeclineElevationAsync();
        };
        window.Show();
        window.Activate();
    }

    private void PickAndSendFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a file to send to your technician" };
        // The dialog is owned by the banner; cancelling it sends nothing, and the send is not
        // awaited.
        if (dialog.ShowDialog(_banner) == true)
            _ = App.Client.SendFileAsync(dialog.FileName);
    }

    private void HideSessionUi()
    {
        // Each session-bound object is stopped or closed and then nulled, so later clipboard or
        // transfer events find nothing to update.
        _clip?.Stop();
        _clip = null;
        _accept?.Close();
        _accept = null;
        _elevate?.Close();
        _elevate = null;
        _banner?.Close();
        _banner = null;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        // Copying the Id is skipped while it is empty, while the PIN is copied without that check.
        if (!string.IsNullOrEmpty(App.Client.Id))
            ClipboardWatcher.TrySetText(App.Client.Id);
    }

    private void CopyPin_Click(object sender, RoutedEventArgs e)
        => ClipboardWatcher.TrySetText(App.Client.Pin);

    private async void NewPin_Click(object sender, RoutedEventArgs e)
        => await App.Client.RefreshPinAsync();
}
