/*
 * Searches Active Directory for groups that match the typed text and returns the group that is
 * picked. It also holds the shared LDAP helpers that BrowseAdObjectDialog calls. A search first
 * reads the monitored groups from the DatabaseService. It then runs a query built from a category
 * filter and the escaped text, maps each hit with the caller's function and drops groups whose
 * distinguished name is already stored. OK with a selection sets SelectedGroup and closes with a
 * true result.
 */
using System.DirectoryServices;
using System.Windows;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollectorConfig.Views;

/// <summary>Searches Active Directory groups by name; the groups already monitored are left out.</summary>
public partial class BrowseGroupDialog : Window
{
    private readonly DatabaseService _db;

    public AdGroup? SelectedGroup { get; private set; }

    public BrowseGroupDialog(DatabaseService db)
    {
        InitializeComponent();
        _db = db;
        TxtSearch.Focus();
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Compared without regard to case, as the NOCASE column in the database does, so a
            // name that differs only in letter case still counts as monitored.
            var monitored = _db.GetGroups().Select(g => g.DistinguishedName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var groups = SearchDirectory("(objectCategory=group)", TxtSearch.Text.Trim(),
                    r => new AdGroup { DisplayName = Property(r, "cn"), DistinguishedName = Property(r, "distinguishedName") })
                .Where(g => !monitored.Contains(g.DistinguishedName))
                .OrderBy(g => g.DisplayName)
                .ToList();
            LstResults.ItemsSource = groups;
            TxtStatus.Text = $"{groups.Count} group(s) found.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Active Directory search failed: " + ex.Message;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection OK does nothing and the dialog stays open.
        if (LstResults.SelectedItem is not AdGroup group) return;
        SelectedGroup = group;
        DialogResult = true;
    }

    /// <summary>
    /// Searches the current domain for objects of the category filter whose name or account name
    /// contains the text.
    /// </summary>
    internal static List<T> SearchDirectory<T>(string categoryFilter, string text, Func<SearchResult, T> map)
    {
        // Escaping keeps typed characters such as * or ( from changing the filter's structure.
        var q = EscapeLdap(text);
        // For the text sales and the group filter this gives
        // (&(objectCategory=group)(|(cn=*sales*)(sAMAccountName=*sales*))), so a match anywhere in
        // either name counts. At most 500 results are requested.
        using var searcher = new DirectorySearcher($"(&{categoryFilter}(|(cn=*{q}*)(sAMAccountName=*{q}*)))")
        {
            SizeLimit = 500,
        };
        // Only these three attributes are loaded, so a map function can read only cn,
        // distinguishedName and sAMAccountName.
        searcher.PropertiesToLoad.AddRange(new[] { "cn", "distinguishedName", "sAMAccountName" });
        using var results = searcher.FindAll();
        // ToList runs every map before the results collection is disposed at the end of the
        // method. Returning the lazy query instead would read a disposed collection.
        return results.Cast<SearchResult>().Select(map).ToList();
    }

    /// <summary>
    /// A missing attribute or a null first value gives an empty string. For a multi-valued
    /// attribute only the first value is used.
    /// </summary>
    internal static string Property(SearchResult r, string name) =>
        r.Properties[name].Count > 0 ? r.Properties[name][0]?.ToString() ?? "" : "";

    /// <summary>
    /// Special characters become a backslash and their hex code. The backslash is replaced first,
    /// so the backslashes that the later replacements add are not escaped again. For example, a*b
    /// becomes a\2ab.
    /// </summary>
    private static string EscapeLdap(string s) => s
        .Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
}
