/*
 * Shows audit entries fetched through the main window's collector client in a grid, narrows them
 * with a search box, shows the selected entry in a detail pane, and exports the visible rows to a
 * PDF. A load runs when the page becomes visible, on refresh, or when the time-window combo
 * changes. Each load replaces the entry list and builds a fresh filtered view, so the filter must
 * be reattached every time. The export reads the grid's current items, so it follows the active
 * search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.EnterpriseClient.Services;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class AuditLogPage : UserControl
{
    private DataCollectorClient? _client;
    /// <summary>
    /// Hours of history requested from the client; 168 is used until the combo box supplies another
    /// value.
    /// </summary>
    private double _hours = 168;
    private List<AuditEntry> _allEntries = new();
    /// <summary>
    /// Filtered view over _allEntries; it stays null until the first successful load, so typing in
    /// the search box before then refreshes nothing.
    /// </summary>
    private ICollectionView? _auditView;
    public AuditLogPage() { InitializeComponent(); }

    private async void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Loads only when the page turns visible, not when it is hidden.
        if (e.NewValue is bool b && b)
            await LoadAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void CboDays_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag holds the hours as text, parsed with the invariant culture; if it doesn't
        // parse, _hours and the grid stay unchanged.
        if (CboDays.SelectedItem is ComboBoxItem item &&
            double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var h))
        {
            _hours = h;
            await LoadAsync();
        }
    }

    private void TxtSearchAudit_TextChanged(object sender, TextChangedEventArgs e) => _auditView?.Refresh();

    /// <summary>
    /// Empty or whitespace-only search text lets every entry through; otherwise the trimmed text is
    /// matched case-insensitively as a substring of the admin user, the target (null counts as
    /// empty) or the action name.
    /// </summary>
    private bool FilterAudit(object obj)
    {
        if (obj is not AuditEntry a) return false;
        var q = TxtSearchAudit?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(q)) return true;
        return a.AdminUser.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               (a.Target ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
               a.Action.ToString().Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is AuditEntry a)
        {
            DetailPane.Visibility = Visibility.Visible;
            DetailAdmin.Text   = a.AdminUser;
            // The pane shows local time, while the PDF prints Timestamp as stored.
            DetailTime.Text    = a.Timestamp.ToLocalTime().ToString("g");
            DetailAction.Text  = a.Action.ToString();
            DetailTarget.Text  = string.IsNullOrEmpty(a.Target) ? "–" : a.Target;
            // Failed entries show the error message first, followed by the details even when these
            // are empty.
            DetailDetails.Text = a.Success
                ? (string.IsNullOrEmpty(a.Details) ? "–" : a.Details)
                : $"FAILED: {a.ErrorMessage}\n{a.Details}";
        }
        else
        {
            DetailPane.Visibility = Visibility.Collapsed;
        }
    }

    private async Task LoadAsync()
    {
        // The client is re-read from the hosting MainWindow on each load; without that window or
        // client, the load does nothing.
        var mw = Window.GetWindow(this) as MainWindow;
        _client = mw?._client;
        if (_client == null) return;
        try
        {
            _allEntries = await _client.GetAuditLogAsync(_hours);
            // A new view is needed because the list object was replaced, which is why the filter
            // is set again.
            _auditView = CollectionViewSource.GetDefaultView(_allEntries);
            _auditView.Filter = FilterAudit;
            Grid.ItemsSource = _auditView;
            // The previous selection belongs to the old list, so the pane is hidden.
            DetailPane.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not load the audit log: " + ex.Message, "Audit Log", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Audit Log PDF",
            Filter = "PDF Files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"AuditLog_{DateTime.Now:yyyyMMdd}.pdf"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Grid.Items enumerates the filtered view, so only entries matching the search are
            // exported, in grid order.
            var items = Grid.Items.Cast<AuditEntry>().ToList();
            var doc  = new PdfSharp.Pdf.PdfDocument();
            doc.Info.Title = "FenleLio RDS Manager Enterprise (Special Edition) — Audit Log";
            var page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx  = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            var fBig = new PdfSharp.Drawing.XFont("Arial", 14, PdfSharp.Drawing.XFontStyleEx.Bold);
            var fHdr = new PdfSharp.Drawing.XFont("Arial",  9, PdfSharp.Drawing.XFontStyleEx.Bold);
            var fCell= new PdfSharp.Drawing.XFont("Arial",  8);
            var brush= PdfSharp.Drawing.XBrushes.Black;
            double x = 30, y = 30;
            gfx.DrawString("FenleLio RDS Manager Enterprise (Special Edition) — Audit Log", fBig, brush, x, y); y += 20;
            var cols = new[] { "Time", "Admin", "Action", "Target", "Result", "Details" };
            // Each width is how far x advances to the next column's start; the total is 795
            // points.
            var widths = new[] { 120.0, 130, 130, 130, 55, 230 };
            foreach (var (col, w) in cols.Zip(widths))
            {
                gfx.DrawString(col, fHdr, brush, x, y); x += w;
            }
            y += 14;
            foreach (var row in items)
            {
                // A row that would fall within 40 points of the bottom starts a new landscape page
                // at y = 30, without repeating the header row.
                if (y > page.Height - 40)
                {
                    page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape;
                    gfx  = PdfSharp.Drawing.XGraphics.FromPdfPage(page); y = 30;
                }
                x = 30;
                var vals = new[]
                {
                    row.Timestamp.ToString("g"), row.AdminUser, row.Action.ToString(),
                    row.Target, row.Success ? "OK" : "Failed", row.Details
                };
                foreach (var (v, w) in vals.Zip(widths))
                {
                    // Null values, such as a missing target or details, are drawn as empty text.
                    gfx.DrawString(v ?? "", fCell, brush, x, y); x += w;
                }
                y += 12;
            }
            // Any failure while building or saving the document is shown in a warning box instead
            // of being thrown.
            doc.Save(dlg.FileName);
            MessageBox.Show($"Exported to {dlg.FileName}", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show($"PDF export failed: {ex.Message}", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
