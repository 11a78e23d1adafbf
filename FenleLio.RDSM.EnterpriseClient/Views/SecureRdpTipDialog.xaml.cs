/*
 * Shows a tip window whose three buttons all close it: one first opens a web page in the default
 * browser, and one first sets a dismissal flag in the shared app settings and saves them.
 */
using System.Windows;
using FenleLio.RDSM.EnterpriseClient.Services;

namespace FenleLio.RDSM.EnterpriseClient.Views
{
    public partial class SecureRdpTipDialog : Window
    {
        public SecureRdpTipDialog()
        {
            InitializeComponent();
            // The text box exists only after InitializeComponent, so the text is set after it.
            TxtTipLine.Text = "Tip: FenleLio SecureRDP simplifies and secures RDS environments with Zero Trust / no VPN or exposed firewall.";
        }

        private void BtnLearnMore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address with the default handler, and
                // any launch error is swallowed so the window still closes.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.product.example/partners/scale",
                    UseShellExecute = true
                });
            }
            catch { /* ignore launch failures */ }
            Close();
        }

        private void BtnNotNow_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnDontShow_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Save so that the saved settings include it.
            App.Settings.SecureRdpTipDismissed = true;
            SettingsService.Save(App.Settings);
            Close();
        }
    }
}
