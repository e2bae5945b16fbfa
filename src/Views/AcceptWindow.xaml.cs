/*
 * Shows one incoming connection request and reports the answer through Decided, true for Allow and
 * false for Deny; the window never closes itself, so whoever subscribes must close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DormeVia.Host.Views;

public partial class AcceptWindow : Window
{
    public event Action<bool>? Decided;

    public AcceptWindow(string viewerName, string viewerCompany, string viewerIp)
    {
        InitializeComponent();

        var who = Services.HostClient.Label(viewerName, viewerCompany);
        // There are three wordings: a blank name gives a generic line, a name alone gives "X
        // wants…", and a name plus a company gives "X from Y wants…".
        WhoText.Text = string.IsNullOrWhiteSpace(viewerName)
            ? "A technician wants to connect to this computer."
            : string.IsNullOrWhiteSpace(viewerCompany)
                ? $"{viewerName} wants to connect to this computer."
                : $"{viewerName} from {viewerCompany} wants to connect to this computer.";
        Title = $"Connection request: {who}";
        IpText.Text = $"From {viewerIp}";
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => Decided?.Invoke(true);
    private void Deny_Click(object sender, RoutedEventArgs e) => Decided?.Invoke(false);
}
