/*
 * Shows a welcome window whose logo follows the app's dark-mode setting, with buttons that close
 * it or open a partner page in the default browser.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class WelcomeDialog : Window
{
    public WelcomeDialog()
    {
        // Runs first so the named controls exist before their text and image are set.
        InitializeComponent();

        TxtSecureRdpLine.Text = "FenleLio SecureRDP - Simplify and secure your RDS Environment with Zero Trust security";

        // Dark mode gets the white logo, otherwise the blue one.
        string logoUri = App.Settings.IsDarkMode ? "pack://application:,,,/Logo/TGWhite.png" : "pack://application:,,,/Logo/TGBlue.png";
        LogoImage.Source = new BitmapImage(new Uri(logoUri));
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnSecureRdp_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL; a failed launch is ignored.
        try { Process.Start(new ProcessStartInfo { FileName = "https://www.vendor.example/partners/scale", UseShellExecute = true }); } catch { }
    }
}
