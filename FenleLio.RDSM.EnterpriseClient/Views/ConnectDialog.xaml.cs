/*
 * Asks for the Data Collector address and fills in a default scheme and port. It then checks the
 * address by logging in with a DataCollectorClient and disconnecting right away. Only on success
 * is the URL saved to the settings and exposed as CollectorUrl, and the dialog closes with a true
 * result. Failures are shown inline, with a special message for forbidden responses.
 */
using System.Windows;
using System.Windows.Input;
using FenleLio.RDSM.EnterpriseClient.Services;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class ConnectDialog : Window
{
    /// <summary>The normalized URL the user confirmed, available after DialogResult = true.</summary>
    public string CollectorUrl { get; private set; }

    /// <summary>
    /// Used only to test the login and never kept connected.
    /// </summary>
    private readonly DataCollectorClient _client = new();

    public ConnectDialog()
    {
        InitializeComponent();

        // Restore last-used URL
        TxtUrl.Text = App.Settings.LastCollectorUrl ?? "http://";
        // The text is selected so that typing replaces the remembered URL.
        TxtUrl.SelectAll();
        TxtUrl.Focus();

        // Swap logo based on current theme
        var logoPath = App.Settings.IsDarkMode
            ? "pack://application:,,,/Logo/TGWhiteGold.png"
            : "pack://application:,,,/Logo/trug_rgb.png";
        LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(
            new Uri(logoPath));
    }

    private void TxtUrl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Checking IsEnabled stops Enter from starting a second attempt while one is still
        // running.
        if (e.Key == Key.Enter && BtnConnect.IsEnabled) BtnConnect_Click(sender, new RoutedEventArgs());
    }

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        var url = NormalizeUrl(TxtUrl.Text);
        if (string.IsNullOrEmpty(url))
        {
            ShowError("Please enter a server hostname, IP address, or full URL.");
            return;
        }
        // The normalized form is written back, so the user sees exactly what was tried.
        TxtUrl.Text             = url;
        // The button stays disabled while awaiting, which prevents overlapping connection
        // attempts.
        BtnConnect.IsEnabled    = false;
        BtnConnect.Content      = "Connecting…";
        ErrorBorder.Visibility  = Visibility.Collapsed;

        bool ok = await _client.ConnectAsync(url);   // ← test the real login
        if (ok)
        {
            await _client.DisconnectAsync();          // test connection only
            // Exit may have closed the dialog during the attempt, and its result then stands.
            if (!IsVisible) return;
            // The URL is remembered only after a successful login.
            App.Settings.LastCollectorUrl = url;
            CollectorUrl    = url;
            DialogResult    = true;
        }
        else
        {
            var raw = _client.LastError;
            string friendly;
            // An empty error gets generic advice, and an error containing "403" or "Forbidden"
            // gets the authorization message. Any other error is shown as it is.
            if (string.IsNullOrWhiteSpace(raw))
                friendly = "Check the URL and ensure the Data Collector service is running.";
            else if (raw.Contains("403", StringComparison.OrdinalIgnoreCase)
                  || raw.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
                friendly = "Your user account is not authorized. Please contact your FenleLio Administrator.";
            else
                friendly = raw;
            ShowError("Could not connect to:\n" + url + "\n\n" + friendly);
            BtnConnect.IsEnabled    = true;
            BtnConnect.Content      = "Connect";
        }
    }

    private static string NormalizeUrl(string input)
    {
        var s = input.Trim();
        if (string.IsNullOrEmpty(s)) return s;
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "http://" + s;
        // Input that cannot be parsed as a URL is returned with the scheme prefix but without a
        // trailing slash.
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)) return s.TrimEnd('/');
        // Default scheme port means no port was typed — use 5743
        if (uri.IsDefaultPort)
            s = $"{uri.Scheme}://{uri.Host}:5743{uri.AbsolutePath}";
        return s.TrimEnd('/');
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string msg)
    {
        TxtError.Text          = msg;
        ErrorBorder.Visibility = Visibility.Visible;
    }
}
