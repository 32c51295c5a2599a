/*
 * Shows the build number and the stored license key, and lets the user validate or remove the key
 * through LicenseManager. StatusText mirrors the license state and the manager's latest message.
 * RefreshStatus listens to LicenseManager.Changed only while the window is open.
 */
using System.Diagnostics;
using System.Windows;

namespace IRCapture;

public partial class AboutWindow : Window
{
    private readonly AppSettings S;

    public AboutWindow(AppSettings s)
    {
        InitializeComponent();
        S = s;
        VersionText.Text = $"Build {BuildInfo.Number}";
        KeyBox.Text = s.LicenseKey ?? "";
        RefreshStatus();
        LicenseManager.Changed += RefreshStatus;
        // Unsubscribing on close stops the static event from keeping this closed window alive and
        // updating it.
        Closed += (_, _) => LicenseManager.Changed -= RefreshStatus;
    }

    private void Link_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        e.Handled = true;
    }

    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text.Trim();
        // An empty key removes the license instead of contacting the server.
        if (key.Length == 0) { LicenseManager.Clear(); return; }
        // The controls stay disabled during the await, so a second validation cannot start.
        ValidateBtn.IsEnabled = false; KeyBox.IsEnabled = false;
        StatusText.Text = "Contacting the license server...";
        try
        {
            await LicenseManager.ValidateNowAsync(key);
        }
        finally
        {
            // This runs in finally, so the controls come back even when validation throws.
            ValidateBtn.IsEnabled = true; KeyBox.IsEnabled = true;
            RefreshStatus();
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        LicenseManager.Clear();
        KeyBox.Text = "";
    }

    private void RefreshStatus()
    {
        // Clear is enabled only while a key is stored in settings.
        ClearBtn.IsEnabled = !string.IsNullOrWhiteSpace(S.LicenseKey);
        StatusText.Text = LicenseManager.IsLicensed ? "Licensed version" : "Free version";
        // The most recent validation's or removal's message follows on its own line, as it came:
        // "Free version" then "License removed.".
        if (LicenseManager.LastMessage.Length > 0) StatusText.Text += "\n" + LicenseManager.LastMessage;
    }
}
