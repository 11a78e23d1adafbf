/*
 * Lists remote user sessions from the main view model in a filtered grid and passes operator
 * actions to that view model's commands and async methods: log off, disconnect, reset, shadow,
 * messaging, process listing and termination, and analytics. The grid is bound to the default view
 * of VM.Sessions. Its filter reads the computer box, the state box and the search text each time
 * the view is refreshed. Combo changes refresh at once, while typing refreshes after a 200 ms
 * pause. A lower panel shows one session's processes, tracked in a shared field so late results
 * for an earlier session are dropped, and exports write the visible rows to CSV or PDF.
 */
using FenleLio.RDSM.EnterpriseClient.ViewModels;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Contracts;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class UsersPage : UserControl
{
    /// <summary>
    /// Default view over VM.Sessions, set in InitializeView; it stays null until the page loads
    /// with a MainViewModel as DataContext, so every use goes through ?.
    /// </summary>
    private ICollectionView? _sessionsView;
    /// <summary>
    /// Session whose processes the lower panel shows. After each await it is compared by reference,
    /// so a result for an earlier request is thrown away.
    /// </summary>
    private UserSession? _currentProcessSession;
    /// <summary>
    /// Created on the first keystroke and reused after that. Each keystroke stops and restarts it,
    /// so the filter runs only once typing has paused for 200 ms.
    /// </summary>
    private DispatcherTimer? _searchDebounce;

    /// <summary>
    /// Null whenever DataContext is not a MainViewModel, which is why handlers return early or call
    /// through ?.
    /// </summary>
    private MainViewModel? VM => DataContext as MainViewModel;

    public UsersPage() => InitializeComponent();

    // Shows the secure RDP tip once per run unless the operator dismissed it.
    private static bool _tipShownThisSession;
    private void MaybeShowSecureRdpTip()
    {
        // The flag is static, so one UsersPage instance showing the tip suppresses it for every
        // other instance until the process exits.
        if (_tipShownThisSession) return;
        if (App.Settings.SecureRdpTipDismissed) return;
        _tipShownThisSession = true;
        // Queued at Background priority, so the modal tip opens only after the click handler and
        // the command it ran have returned.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var win = Window.GetWindow(this);
            new SecureRdpTipDialog { Owner = win }.ShowDialog();
        }), DispatcherPriority.Background);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) => InitializeView();

    private void InitializeView()
    {
        if (VM == null) return;
        // GetDefaultView hands back the view shared by every binding to this collection, so the
        // filter set here also applies to any other control bound directly to VM.Sessions.
        _sessionsView = CollectionViewSource.GetDefaultView(VM.Sessions);
        _sessionsView.Filter = FilterSession;
        Grid.ItemsSource = _sessionsView;
        // The rebuild is queued on the dispatcher instead of running inside the change
        // notification. Each change queues its own rebuild.
        VM.Sessions.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(RefreshComputerFilter);
        RefreshComputerFilter();
    }

    private void RefreshComputerFilter()
    {
        if (VM == null) return;
        // The selected computer's text is read before Items.Clear throws away the item objects.
        var selected = (CboComputer.SelectedItem as ComboBoxItem)?.Content?.ToString();

        // Unhooking the handler keeps Clear and the reselection below from refiltering the view
        // halfway through the rebuild.
        CboComputer.SelectionChanged -= CboFilter_Changed;
        CboComputer.Items.Clear();
        CboComputer.Items.Add(new ComboBoxItem { Content = "All Computers" });

        // Distinct compares names with case, but the filter ignores case, so "PC1" and "pc1"
        // become two entries that each match the sessions of both.
        var names = VM.Sessions.Select(s => s.ComputerName).Distinct().OrderBy(n => n);
        foreach (var name in names)
            CboComputer.Items.Add(new ComboBoxItem { Content = name });

        // The previous choice is matched by its text. If that computer no longer has sessions, the
        // selection falls back to "All Computers" at index 0, and the view is refiltered for it.
        var match = CboComputer.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Content?.ToString() == selected);
        CboComputer.SelectedItem = match ?? CboComputer.Items[0];
        CboComputer.SelectionChanged += CboFilter_Changed;
        if (match == null) _sessionsView?.Refresh();
    }

    private bool FilterSession(object obj)
    {
        // Any item that is not a UserSession is hidden. A row must pass all three tests below to
        // stay visible.
        if (obj is not UserSession s) return false;

        var comp = (CboComputer.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // With no selection or "All Computers", this test is skipped. With "SRV01" selected, a
        // session on "srv01" passes, because the comparison ignores case.
        if (!string.IsNullOrEmpty(comp) && comp != "All Computers" &&
            !s.ComputerName.Equals(comp, StringComparison.OrdinalIgnoreCase))
            return false;

        var state = (CboState.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // The item text must parse as a SessionState name, and the parse is case-sensitive. Text
        // that fails to parse hides every row rather than none.
        if (!string.IsNullOrEmpty(state) && state != "All States" &&
            (!Enum.TryParse<SessionState>(state, out var ss) || s.State != ss))
            return false;

        // The trimmed term matches any substring of the user or computer name, ignoring case. For
        // example, "adm" keeps a row whose user is "Administrator".
        var search = TxtSearchSessions?.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(search) &&
            !s.Username.Contains(search, StringComparison.OrdinalIgnoreCase) &&
            !s.ComputerName.Contains(search, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    private void CboFilter_Changed(object sender, SelectionChangedEventArgs e) =>
        _sessionsView?.Refresh();

    private void TxtSearchSessions_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce?.Stop();
        if (_searchDebounce == null)
        {
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _searchDebounce.Tick += (_, _) =>
            {
                // The timer stops inside its own Tick, so each pause in typing causes one refresh,
                // not one every 200 ms.
                _searchDebounce.Stop();
                _sessionsView?.Refresh();
            };
        }
        _searchDebounce.Start();
    }

    private async void BtnRefreshSessions_Click(object sender, RoutedEventArgs e)
    {
        if (VM == null) return;
        // Called with no list, unlike MenuRefresh_Click, which passes only the computers of the
        // selected rows.
        await VM.RefreshComputersAsync();
    }

    private async void MenuRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (VM == null) return;
        // Names are de-duplicated, so three selected sessions on one computer ask for that
        // computer once.
        var selected = Grid.SelectedItems.Cast<UserSession>().Select(s => s.ComputerName).Distinct().ToList();
        if (selected.Count == 0) return;
        await VM.RefreshComputersAsync(selected);
    }

    private void BtnLogoff_Click(object sender, RoutedEventArgs e)
    {
        // The command runs once for each selected row, and the tip check follows whether or not
        // anything was selected.
        ActOnSelected(s => VM?.LogoffUserCommand.Execute(s));
        MaybeShowSecureRdpTip();
    }
    private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        ActOnSelected(s => VM?.DisconnectSessionCommand.Execute(s));
        MaybeShowSecureRdpTip();
    }
    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        // Reset is the one toolbar action here that does not offer the secure RDP tip.
        ActOnSelected(s => VM?.ResetSessionCommand.Execute(s));
    }
    private void BtnShadow_Click(object sender, RoutedEventArgs e)
    {
        // Only the current item is shadowed, even when several rows are selected.
        if (Grid.SelectedItem is UserSession s) VM?.ShadowSessionCommand.Execute(s);
        MaybeShowSecureRdpTip();
    }

    private void BtnUserMsg_Click(object sender, RoutedEventArgs e)
    {
        var msg = ShowInputDialog("Enter message to send:", "Send Message to Session(s)");
        if (string.IsNullOrWhiteSpace(msg)) return;
        // The message goes to each distinct computer of the selected sessions through
        // SendComputerMessageCommand, once per computer, not per session. A computer name missing
        // from VM.Computers is skipped without notice.
        foreach (var computer in Grid.SelectedItems.Cast<UserSession>().Select(s => s.ComputerName).Distinct().ToList())
        {
            var comp = VM?.Computers.FirstOrDefault(c => c.Name.Equals(computer, StringComparison.OrdinalIgnoreCase));
            if (comp != null) VM?.SendComputerMessageCommand.Execute((comp, msg));
        }
    }

    private async void BtnShowProcesses_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not UserSession session)
        {
            MessageBox.Show("Select a session to view its processes.",
                "Processes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (VM == null) return;

        // Set before the await, so opening another session in the meantime replaces it and the
        // check after the await sees the change.
        _currentProcessSession = session;
        TxtProcessTitle.Text = $"Processes — {session.Username} @ {session.ComputerName} (Session {session.SessionId})";
        // Clearing the grid means the previous session's processes are not shown while the new
        // list loads.
        ProcessGrid.ItemsSource = null;

        // The panel is shown by giving the splitter and panel rows fixed heights of 5 and 200.
        // BtnCloseProcessPanel_Click sets both back to 0.
        SplitterRow.Height = new GridLength(5);
        ProcessPanelRow.Height = new GridLength(200);
        ProcessPanel.Visibility = System.Windows.Visibility.Visible;
        Splitter.Visibility = System.Windows.Visibility.Visible;

        try
        {
            var procs = await VM.GetSessionProcessesAsync(session.ComputerName, session.SessionId);
            // A list that arrives after another session was opened is dropped.
            if (_currentProcessSession == session) ProcessGrid.ItemsSource = procs;
        }
        catch (Exception ex)
        {
            // An error from a request that is no longer current is dropped, like a late success.
            if (_currentProcessSession != session) return;
            ProcessGrid.ItemsSource = null;
            TxtProcessTitle.Text = "Processes — error: " + ex.Message;
        }
    }

    private async void BtnTerminateProcess_Click(object sender, RoutedEventArgs e)
    {
        if (VM == null || _currentProcessSession == null) return;
        // Kept for the whole run, so opening another session's list meanwhile does not move the
        // remaining kills to that computer.
        var session = _currentProcessSession;
        // The selection is copied before any await, so the set of processes to kill cannot change
        // during the loop.
        var procs = ProcessGrid.SelectedItems.Cast<ProcessInfo>().ToList();
        if (procs.Count == 0)
        {
            MessageBox.Show("Select one or more processes to terminate.",
                "Terminate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"Terminate {procs.Count} process(es) on {session.ComputerName}?",
            "Confirm Terminate", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var errors = new List<string>();
        foreach (var proc in procs)
        {
            // Kills run one at a time, each awaited. A failure is recorded and the loop carries
            // on, so if 2 of 5 fail, one message lists those 2.
            var result = await VM.KillProcessAsync(session.ComputerName, proc.Pid);
            if (!result.Success) errors.Add($"{proc.Name} (PID {proc.Pid}): {result.ErrorMessage}");
        }
        if (errors.Count > 0)
            MessageBox.Show("Some processes could not be terminated:\n" + string.Join("\n", errors),
                "Terminate", MessageBoxButton.OK, MessageBoxImage.Warning);

        // A failed reload is ignored and the grid keeps the list it had before, as it does when
        // another session's list is shown by then.
        try
        {
            var procs2 = await VM.GetSessionProcessesAsync(session.ComputerName, session.SessionId);
            if (_currentProcessSession == session) ProcessGrid.ItemsSource = procs2;
        }
        catch { /* best-effort refresh */ }
    }

    private void BtnCloseProcessPanel_Click(object sender, RoutedEventArgs e)
    {
        ProcessPanel.Visibility = System.Windows.Visibility.Collapsed;
        Splitter.Visibility = System.Windows.Visibility.Collapsed;
        SplitterRow.Height = new GridLength(0);
        ProcessPanelRow.Height = new GridLength(0);
    }

    /// <summary>
    /// The menu versions act only on Grid.SelectedItem, the single current row, whereas the toolbar
    /// buttons loop over every selected row.
    /// </summary>
    private void MenuLogoff_Click(object sender, RoutedEventArgs e) { if (Grid.SelectedItem is UserSession s) VM?.LogoffUserCommand.Execute(s); MaybeShowSecureRdpTip(); }
    private void MenuDisconnect_Click(object sender, RoutedEventArgs e) { if (Grid.SelectedItem is UserSession s) VM?.DisconnectSessionCommand.Execute(s); MaybeShowSecureRdpTip(); }
    private void MenuReset_Click(object sender, RoutedEventArgs e) { if (Grid.SelectedItem is UserSession s) VM?.ResetSessionCommand.Execute(s); }
    
    private void MenuUserMsg_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not UserSession session) return;
        // The prompt names the user, but the text goes to the whole computer through the same
        // command the toolbar uses.
        var msg = ShowInputDialog("Message to send to " + session.Username + "'s session:", "Send Message");
        if (string.IsNullOrWhiteSpace(msg)) return;
        var comp = VM?.Computers.FirstOrDefault(c => c.Name.Equals(session.ComputerName, StringComparison.OrdinalIgnoreCase));
        if (comp != null) VM?.SendComputerMessageCommand.Execute((comp, msg));
    }

    private void MenuAnalytics_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is UserSession s)
            VM?.NavigateAnalyticsCommand.Execute($"bandwidth:{s.Username}:{s.ComputerName}");
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files|*.csv",
            FileName = $"Sessions_{DateTime.Now:yyyyMMdd}"
        };
        if (dlg.ShowDialog() != true) return;

        var sb = new System.Text.StringBuilder();
        // Ten header columns line up with the ten values written per row. "Session" holds
        // SessionName, not the numeric SessionId.
        sb.AppendLine("Username,Computer,State,Session,Idle,Logon,CPU%,MemMB,Client,IP");
        // Grid.Items is the filtered view, so the export holds only the visible rows, in display
        // order.
        // Each field is quoted, with its quotes doubled, and numbers use the invariant culture, so a
        // comma in a value or a decimal comma stays within its column.
        foreach (UserSession s in Grid.Items)
            sb.AppendLine(string.Join(",", new[] { s.Username, s.ComputerName, s.State.ToString(), s.SessionName, s.IdleTime, s.LogonTime,
                s.CpuPercent.ToString("F1", CultureInfo.InvariantCulture), s.MemoryMB.ToString("F0", CultureInfo.InvariantCulture), s.ClientName, s.ClientAddress }
                .Select(v => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"")));

        // If the write throws, a warning is shown and the method returns before the success
        // message.
        try { System.IO.File.WriteAllText(dlg.FileName, sb.ToString()); }
        catch (Exception ex) { MessageBox.Show("CSV export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The count is Grid.Items.Count, so it reports the filtered rows that were written.
        MessageBox.Show($"Exported {Grid.Items.Count} sessions.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Sessions PDF",
            Filter = "PDF Files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"Sessions_{DateTime.Now:yyyyMMdd}.pdf"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var doc = new PdfSharp.Pdf.PdfDocument();
            doc.Info.Title = "FenleLio RDS Manager Enterprise (Special Edition) — Sessions";
            var page = doc.AddPage();
            page.Orientation = PdfSharp.PageOrientation.Landscape;
            var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            var fontTitle = new PdfSharp.Drawing.XFont("Arial", 14, PdfSharp.Drawing.XFontStyleEx.Bold);
            var fontHeader = new PdfSharp.Drawing.XFont("Arial", 9, PdfSharp.Drawing.XFontStyleEx.Bold);
            var fontData = new PdfSharp.Drawing.XFont("Arial", 8, PdfSharp.Drawing.XFontStyleEx.Regular);
            var brush = PdfSharp.Drawing.XBrushes.Black;
            // left is the x cursor and top the text y position, in points. The header row advances
            // 14 and each data row 12.
            double left = 30, top = 30;
            gfx.DrawString($"FenleLio RDS Manager Enterprise (Special Edition) — Sessions", fontTitle, brush, left, top);
            top += 20;
            var headers = new[] { "State", "Username", "Computer", "Session", "Idle", "Logon", "CPU%", "Mem(MB)" };
            // Column advances run parallel to headers and to vals below, totalling 675 points from
            // the 30-point margin.
            var widths = new double[] { 70, 130, 120, 80, 50, 120, 45, 60 };
            for (int i = 0; i < headers.Length; i++) { gfx.DrawString(headers[i], fontHeader, brush, left, top); left += widths[i]; }
            top += 14;
            foreach (UserSession s in Grid.Items)
            {
                // A new page starts when top passes 40 points above the page bottom, and top
                // resets to 30. The header row is drawn only on the first page.
                if (top > page.Height - 40) { page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape; gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page); top = 30; }
                left = 30;
                // Unlike the CSV, the numbers here use the current culture, and the client name
                // and address are left out.
                string[] vals = new[] { s.State.ToString(), s.Username, s.ComputerName, s.SessionName, s.IdleTime, s.LogonTime, $"{s.CpuPercent:F1}", $"{s.MemoryMB:F0}" };
                for (int i = 0; i < vals.Length; i++) { gfx.DrawString(vals[i] ?? "", fontData, brush, left, top); left += widths[i]; }
                top += 12;
            }
            // Nothing reaches the file until every row is drawn. Any exception from drawing or
            // saving ends in the warning below.
            doc.Save(dlg.FileName);
            MessageBox.Show("Exported to " + dlg.FileName, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("PDF export failed: " + ex.Message, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs the action on each selected row in turn. Handlers pass lambdas that execute one
    /// view-model command per row.
    /// </summary>
    private void ActOnSelected(Action<UserSession> action)
    {
        foreach (UserSession s in Grid.SelectedItems) action(s);
    }

    /// <summary>
    /// Builds a modal prompt in code and returns the typed text only when Send is clicked. Enter
    /// triggers Send because it is the default button. Cancel, Escape or closing the window returns
    /// null, which callers treat the same as blank text.
    /// </summary>
    private static string? ShowInputDialog(string prompt, string title)
    {
        string? result = null;
        var tb = new TextBox { Margin = new Thickness(0,0,0,12), Padding = new Thickness(6,4,6,4), FontSize = 13 };
        var ok = new Button { Content = "Send", IsDefault = true, Width = 80, Margin = new Thickness(0,0,8,0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80 };
        var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        btnPanel.Children.Add(ok);
        btnPanel.Children.Add(cancel);
        var grid = new Grid { Margin = new Thickness(16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var lbl = new TextBlock { Text = prompt, Margin = new Thickness(0,0,0,8), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        System.Windows.Controls.Grid.SetRow(lbl, 0);
        System.Windows.Controls.Grid.SetRow(tb, 1);
        System.Windows.Controls.Grid.SetRow(btnPanel, 2);
        grid.Children.Add(lbl); grid.Children.Add(tb); grid.Children.Add(btnPanel);
        var win = new Window { Title = title, Content = grid, Width = 440, Height = 175,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Owner = System.Windows.Application.Current.MainWindow,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppBackground"] };
        // The text is captured before setting DialogResult closes the window and ShowDialog
        // returns.
        ok.Click += (_, _) => { result = tb.Text; win.DialogResult = true; };
        cancel.Click += (_, _) => { win.DialogResult = false; };
        // Focus waits for ContentRendered so the text box takes keyboard input as soon as the
        // window appears.
        win.ContentRendered += (_, _) => tb.Focus();
        win.ShowDialog();
        return result;
    }
}
