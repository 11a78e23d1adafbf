/*
 * Hosts the dashboard view, whose content all comes from its XAML.
 */
using System.Windows.Controls;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class DashboardPage : UserControl
{
    public DashboardPage() => InitializeComponent();
}
