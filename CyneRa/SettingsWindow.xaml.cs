using System;
using System.Windows;
using Ixrezo.Distribution;

namespace CyneRa;

public partial class SettingsWindow : Window
{
    public LauncherSettings Result { get; private set; }

    public SettingsWindow(LauncherSettings settings)
    {
        InitializeComponent();
        Result = settings;
        ServerUrlBox.Text = settings.ServerUrl;
        TransportBox.SelectedIndex = settings.Transport == ReleaseTransport.LegacyPrivate ? 1 : 0;
        InstallPathBox.Text = settings.InstallPath;
        ChannelBox.Text = settings.Channel;
        AutomaticChecksBox.IsChecked = settings.AutomaticChecks;
        MinimizeOnPlayBox.IsChecked = settings.MinimizeOnPlay;
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        var value = Result with
        {
            ServerUrl = ServerUrlBox.Text.Trim(),
            Transport = TransportBox.SelectedIndex == 1 ? ReleaseTransport.LegacyPrivate : ReleaseTransport.Static,
            InstallPath = InstallPathBox.Text.Trim(),
            Channel = ChannelBox.Text.Trim(),
            AutomaticChecks = AutomaticChecksBox.IsChecked == true,
            MinimizeOnPlay = MinimizeOnPlayBox.IsChecked == true
        };
        // Save validates before it writes, so a rejected value leaves the dialog open with the reason.
        try { value.Save(); }
        catch (Exception error) { ErrorText.Text = DistributionErrors.Describe(error); return; }
        Result = value; DialogResult = true;
    }
}
