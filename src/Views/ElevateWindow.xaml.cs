using System;
using System.Windows;

namespace DormeVia.Host.Views;

/// <summary>
/// Asks the person at the machine for permission to go administrator inside a support
/// session.
/// </summary>
public partial class ElevateWindow : Window
{
    /// <summary>
    /// The window does not close itself; the subscriber closes it after reading the answer.
    /// </summary>
    public event Action<bool>? Decided;

    public ElevateWindow(string who)
    {
        InitializeComponent();
        WhoText.Text = string.IsNullOrWhiteSpace(who)
            ? "Your technician is asking for administrator rights on this computer."
            : $"{who} is asking for administrator rights on this computer.";
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => Decided?.Invoke(true);
    private void Deny_Click(object sender, RoutedEventArgs e) => Decided?.Invoke(false);
}
