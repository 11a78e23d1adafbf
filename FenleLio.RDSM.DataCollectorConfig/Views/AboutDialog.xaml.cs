/*
 * Shows the About window with the version text taken from App.Version.
 */
using System.Windows;

namespace FenleLio.RDSM.DataCollectorConfig.Views;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        TxtAboutVersion.Text = $"Version {App.Version}";
    }
}
