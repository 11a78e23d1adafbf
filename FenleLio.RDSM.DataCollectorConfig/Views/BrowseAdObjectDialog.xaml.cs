/*
 * Lets the user search Active Directory for users and groups and pick one. The search goes through
 * BrowseGroupDialog.SearchDirectory with a filter that admits person-category user objects or
 * groups. OK with a selection stores that item's key in SelectedKey and closes the dialog with a
 * true result.
 */
using System.Windows;

namespace FenleLio.RDSM.DataCollectorConfig.Views;

/// <summary>Searches Active Directory users and groups; the chosen one's key is DOMAIN\name.</summary>
public partial class BrowseAdObjectDialog : Window
{
    public record AdObjectItem(string Name, string Key);

    public string? SelectedKey { get; private set; }

    public BrowseAdObjectDialog()
    {
        InitializeComponent();
        TxtSearch.Focus();
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The domain part of each key comes from Environment.UserDomainName of the user
            // running this app, not from the search result.
            var items = BrowseGroupDialog.SearchDirectory(
                    "(|(&(objectCategory=person)(objectClass=user))(objectCategory=group))", TxtSearch.Text.Trim(),
                    r => new AdObjectItem(BrowseGroupDialog.Property(r, "cn"),
                        $"{Environment.UserDomainName}\\{BrowseGroupDialog.Property(r, "sAMAccountName")}"))
                .OrderBy(i => i.Name)
                .ToList();
            LstResults.ItemsSource = items;
            TxtStatus.Text = $"{items.Count} user(s) or group(s) found.";
        }
        catch (Exception ex)
        {
            // Any exception from the search leaves the earlier results list in place and only
            // changes the status text.
            TxtStatus.Text = "Active Directory search failed: " + ex.Message;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection OK does nothing and the dialog stays open.
        if (LstResults.SelectedItem is not AdObjectItem item) return;
        SelectedKey = item.Key;
        DialogResult = true;
    }
}
