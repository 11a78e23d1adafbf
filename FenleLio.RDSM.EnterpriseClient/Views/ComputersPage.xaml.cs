/*
 * Shows the view model's computer list in a grid that can be filtered by name, and sends the
 * toolbar and context-menu actions to view-model commands for the chosen rows. A collection view
 * set up on load carries the search filter, and every bulk action, refresh and export reads the
 * grid through it. As a result, rows hidden by the search are never included. Exports write the
 * visible rows to CSV or to a landscape PDF. Message actions first ask for text through a small
 * modal dialog built in code.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FenleLio.RDSM.EnterpriseClient.ViewModels;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class ComputersPage : UserControl
{
    /// <summary>
    /// Stays null until the page loads with a MainViewModel as DataContext; until then, search
    /// refreshes do nothing.
    /// </summary>
    private ICollectionView? _computersView;

    private MainViewModel? VM => DataContext as MainViewModel;

    public ComputersPage() => InitializeComponent();

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (VM == null) return;
        // The default view is shared by everything bound to VM.Computers, so this filter applies
        // to all of them.
        _computersView = System.Windows.Data.CollectionViewSource.GetDefaultView(VM.Computers);
        _computersView.Filter = obj =>
        {
            if (obj is not ComputerInfo c) return false;
            // The search box is read each time the filter runs, so a Refresh is enough to apply
            // new text. For example, "web" matches "WEB01" and "srv-web" but not "db01".
            var q = TxtSearchComputers.Text.Trim();
            return string.IsNullOrEmpty(q) || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
        };
        // Binding the grid to the view makes Grid.Items hold only filtered rows, which the exports
        // and the refresh fallback rely on.
        Grid.ItemsSource = _computersView;
    }

    private void TxtSearchComputers_TextChanged(object sender, TextChangedEventArgs e) =>
        _computersView?.Refresh();

    // ── Toolbar buttons ───────────────────────────────────────────────────
    private void BtnRefreshSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = Grid.SelectedItems.Cast<ComputerInfo>().ToList();
        // With nothing selected, every visible row is refreshed. If the search shows 3 of 10
        // computers, those 3 are sent.
        var targets = selected.Count > 0 ? selected : Grid.Items.Cast<ComputerInfo>().ToList();
        VM?.RefreshSelectedCommand.Execute(targets);
    }

    private void BtnEnableLogon_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.EnableLogonCommand.Execute(c));

    private void BtnDisableLogon_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.DisableLogonCommand.Execute(c));

    private void BtnDrainMode_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.DrainModeCommand.Execute(c));

    private void BtnSendComputerMsg_Click(object sender, RoutedEventArgs e)
    {
        var msg = ShowInputDialog("Enter message to send to all sessions:", "Send Message to Computers");
        // A cancelled dialog returns null and a blank entry is rejected, so no computer gets an
        // empty message.
        if (string.IsNullOrWhiteSpace(msg)) return;
        // The same text goes to each selected computer as a (computer, text) pair.
        ActOnSelected(c => VM?.SendComputerMessageCommand.Execute((c, msg)));
    }

    // Context menu equivalents
    private void MenuSendComputerMsg_Click(object sender, RoutedEventArgs e)
    {
        // The context menu version works only on Grid.SelectedItem, one computer, even if several
        // rows are selected.
        if (Grid.SelectedItem is not ComputerInfo c) return;
        var msg = ShowInputDialog($"Message to send to all sessions on {c.Name}:", "Send Message");
        if (string.IsNullOrWhiteSpace(msg)) return;
        VM?.SendComputerMessageCommand.Execute((c, msg));
    }

    private void BtnRestart_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.RestartCommand.Execute(c));

    private void BtnShutdown_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.ShutdownCommand.Execute(c));

    private void BtnLogoffAll_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.LogoffAllCommand.Execute(c));

    private void MenuRestart_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.RestartCommand.Execute(c));

    private void MenuShutdown_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.ShutdownCommand.Execute(c));

    private void MenuLogoffAll_Click(object sender, RoutedEventArgs e)
        => ActOnSelected(c => VM?.LogoffAllCommand.Execute(c));

    private void MenuAnalytics_Click(object sender, RoutedEventArgs e)
    {
        // The target is passed as text, for example "computer:WS01".
        if (Grid.SelectedItem is ComputerInfo c)
            VM?.NavigateAnalyticsCommand.Execute("computer:" + c.Name);
    }

    // ── Export ────────────────────────────────────────────────────────────
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            FileName = $"Computers_{DateTime.Now:yyyyMMdd}"
        };
        // ShowDialog returns null or false when cancelled, so only an explicit OK goes on to write
        // the file.
        if (dlg.ShowDialog() != true) return;
        var sb = new StringBuilder();
        sb.AppendLine("Computer,Status,CPU%,MemoryGB,Sessions,OS,Uptime");
        // Rows come from the filtered, sorted view as shown. Memory is written as used over total,
        // e.g. "12.5/32.0", with a decimal point in every culture.
        foreach (ComputerInfo c in Grid.Items)
            sb.AppendLine(FormattableString.Invariant($"{c.Name},{c.Status},{c.CpuPercent:F0},{c.MemoryUsedGB:F1}/{c.MemoryTotalGB:F1},{c.SessionCount},{c.OsVersion},{c.UptimeDisplay}"));
        try { File.WriteAllText(dlg.FileName, sb.ToString()); }
        catch (Exception ex) { MessageBox.Show("CSV export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The count is the number of visible rows written, not the full list.
        MessageBox.Show($"Exported {Grid.Items.Count} computers.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Computers PDF",
            Filter     = "PDF Files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName   = $"Computers_{DateTime.Now:yyyyMMdd}.pdf"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var doc = new PdfSharp.Pdf.PdfDocument();
            doc.Info.Title = "FenleLio RDS Manager Enterprise (Special Edition) — Computers";
            var page = doc.AddPage();
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx   = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            var hdr   = new PdfSharp.Drawing.XFont("Arial", 14, PdfSharp.Drawing.XFontStyleEx.Bold);
            var sub   = new PdfSharp.Drawing.XFont("Arial", 9,  PdfSharp.Drawing.XFontStyleEx.Bold);
            var body  = new PdfSharp.Drawing.XFont("Arial", 8,  PdfSharp.Drawing.XFontStyleEx.Regular);
            var black = PdfSharp.Drawing.XBrushes.Black;
            // lx is the x position of the current column and y is the current line, both in points
            // from the page's top-left corner.
            float lx = 30, y = 30;
            gfx.DrawString("FenleLio RDS Manager Enterprise (Special Edition) — Computers", hdr, black, lx, y);
            y += 20;
            string[] hd = { "Status", "Computer", "CPU%", "Mem%", "Sessions", "OS", "Uptime" };
            // One width per header. Each column starts at 30 plus the widths before it, so "OS"
            // starts at 30+60+150+50+50+60 = 400.
            float[] cw  = { 60, 150, 50, 50, 60, 220, 80 };
            for (int c = 0; c < hd.Length; c++) { gfx.DrawString(hd[c], sub, black, lx, y); lx += cw[c]; }
            y += 14;
            foreach (ComputerInfo comp in Grid.Items)
            {
                // Near the bottom margin the rows continue on a new landscape page with a fresh
                // graphics object, starting again at the top. The column headers are not repeated
                // there.
                if (y > page.Height - 40) { page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape; gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page); y = 30; }
                lx = 30;
                // Unlike the CSV, memory is written as a percentage rather than used over total.
                string[] vals = { comp.Status.ToString(), comp.Name, $"{comp.CpuPercent:F0}%", $"{comp.MemoryPercent:F0}%", comp.SessionCount.ToString(), comp.OsVersion, comp.UptimeDisplay };
                // Null values are drawn as blank cells, so the columns still line up.
                for (int c = 0; c < vals.Length; c++) { gfx.DrawString(vals[c] ?? "", body, black, lx, y); lx += cw[c]; }
                y += 12;
            }
            doc.Save(dlg.FileName);
            MessageBox.Show("Exported to " + dlg.FileName, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("PDF export failed: " + ex.Message, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // ── Helpers ───────────────────────────────────────────────────────────
    private void ActOnSelected(Action<ComputerInfo> action)
    {
        // An empty selection does nothing. Otherwise the action runs once for each selected
        // computer, in selection order.
        foreach (ComputerInfo c in Grid.SelectedItems)
            action(c);
    }

    // ── Input dialog helper ───────────────────────────────────────────────
    private static string? ShowInputDialog(string prompt, string title)
    {
        // Remains null unless Send is clicked, so closing the window or pressing Cancel returns
        // null.
        string? result = null;
        var tb  = new TextBox { Margin = new Thickness(0,0,0,12), Padding = new Thickness(6,4,6,4), FontSize = 13 };
        // IsDefault lets Enter trigger Send, and IsCancel below lets Escape cancel.
        var btnOk = new Button { Content = "Send", IsDefault = true, Width = 80, Margin = new Thickness(0,0,8,0) };
        var btnCancel = new Button { Content = "Cancel", IsCancel = true, Width = 80 };
        var sp    = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        sp.Children.Add(btnOk); sp.Children.Add(btnCancel);
        var p = new System.Windows.Controls.Grid { Margin = new Thickness(16) };
        // Three auto-height rows stack the prompt, the text box and the buttons.
        p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        p.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var lbl = new TextBlock { Text = prompt, Margin = new Thickness(0,0,0,8), TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        System.Windows.Controls.Grid.SetRow(lbl, 0); System.Windows.Controls.Grid.SetRow(tb, 1); System.Windows.Controls.Grid.SetRow(sp, 2);
        p.Children.Add(lbl); p.Children.Add(tb); p.Children.Add(sp);
        var win = new Window
        {
            Title = title, Content = p, Width = 440, Height = 175,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Owner = System.Windows.Application.Current.MainWindow,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppBackground"]
        };
        btnOk.Click += (_, _) => { result = tb.Text; win.DialogResult = true; };
        btnCancel.Click += (_, _) => win.DialogResult = false;
        // Focus is set once the window has rendered, so the user can type straight away.
        win.ContentRendered += (_, _) => tb.Focus();
        // This blocks until the dialog closes, and then the captured result is returned.
        win.ShowDialog();
        return result;
    }
}
