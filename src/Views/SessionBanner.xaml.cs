/*
 * A small draggable bar shown during a support session. It names the technician, counts the
 * elapsed session time once per second, shows the latest file transfer, and raises events for the
 * send-file and disconnect buttons so the owner can act on them.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DormeVia.Host.Views;

public partial class SessionBanner : Window
{
    public event Action? DisconnectClicked;
    public event Action? SendFileClicked;

    private string? _savedPath;

    /// <summary>
    /// Each call overwrites the previous transfer line; a null path hides the show-file button, and
    /// once the row is shown it stays visible.
    /// </summary>
    public void SetTransfer(string text, string? savedPath)
    {
        TransferRow.Visibility = System.Windows.Visibility.Visible;
        TransferText.Text = text;
        _savedPath = savedPath;
        ShowFileButton.Visibility = savedPath == null
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private void SendFile_Click(object sender, RoutedEventArgs e) => SendFileClicked?.Invoke();

    private void ShowFile_Click(object sender, RoutedEventArgs e)
    {
        if (_savedPath == null) return;
        // Explorer's /select argument opens the folder with the file highlighted; any failure to
        // launch is ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_savedPath}\"")?.Dispose(); }
        catch { }
    }

    public SessionBanner(string who)
    {
        InitializeComponent();
        WhoText.Text = string.IsNullOrWhiteSpace(who) ? "A technician is connected to this computer" : $"{who} is connected to this computer";

        var clock = System.Diagnostics.Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Under an hour the time shows as mm:ss, e.g. 75 s is "01:15"; from an hour on it shows as
        // h:mm:ss, e.g. 3725 s is "1:02:05".
        timer.Tick += (_, _) => TimeText.Text = clock.Elapsed.TotalHours >= 1
            ? clock.Elapsed.ToString(@"h\:mm\:ss")
            : clock.Elapsed.ToString(@"mm\:ss");
        timer.Start();
        Closed += (_, _) => timer.Stop();

        // Top center of the primary screen, out of the way but always visible.
        Loaded += (_, _) =>
        {
            // ActualWidth is only known after layout, which is why the position is set in Loaded.
            Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
            Top = 8;
        };
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => DisconnectClicked?.Invoke();

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // Presses on buttons are excluded so their clicks still reach the handlers instead of
        // starting a drag.
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not System.Windows.Controls.Button)
            DragMove();
    }
}
