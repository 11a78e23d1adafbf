/*
 * When the page becomes visible, it selects an analytics tab if the view model has a pending
 * drill-down name, then clears that name. The export button maps the selected tab index to a title
 * and one or more chart-series sets, asks for a file path and writes one PDF section per set. Sets
 * with category labels go to the row-series table writer, and sets without labels go to the
 * time-series table writer. Each writer starts its own landscape page and adds pages as rows reach
 * the bottom margin.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using FenleLio.RDSM.EnterpriseClient.ViewModels;

namespace FenleLio.RDSM.EnterpriseClient.Views;

public partial class AnalyticsPage : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a MainViewModel, so every caller checks for null before
    /// use.
    /// </summary>
    private MainViewModel? VM => DataContext as MainViewModel;

    public AnalyticsPage()
    {
        InitializeComponent();
        IsVisibleChanged += AnalyticsPage_IsVisibleChanged;
    }

    private void AnalyticsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Acts only when the page becomes visible; hiding the page leaves the tab and the
        // drill-down name as they are.
        if (e.NewValue is bool v && v)
        {
            var vm = VM;
            var drill = vm?.DrillTab;
            if (drill != null)
            {
                // The match ignores case, so "CPU" selects tab 2. An unknown name gives -1, which
                // keeps the current tab but still clears the name below. Tabs 0, 6 and 7 cannot be
                // reached this way.
                int tabIdx = drill.ToLowerInvariant() switch
                {
                    "sessions"  => 1,
                    "cpu"       => 2,
                    "memory"    => 3,
                    "peak"      => 4,
                    "bandwidth" => 5,
                    _           => -1
                };
                if (tabIdx >= 0)
                    AnalyticsTab.SelectedIndex = tabIdx;
                // drill is non-null only when vm is non-null, so the null-forgiving operator
                // holds. Clearing the name means a later re-show keeps whatever tab the user has
                // chosen.
                vm!.DrillTab = null;  // consume once
            }
        }
    }

    // Export current Analytics tab to PDF
    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var vm = VM?.AnalyticsVM;
        if (vm == null) return;

        int tabIndex = AnalyticsTab.SelectedIndex;
        // Each label array comes from the first Y axis and is null when there is no axis or no
        // labels. A non-null array later routes its section to the categorical writer. The
        // top-users labels are shared by the CPU and memory sections.
        var peakLabels = vm.PeakYAxes.FirstOrDefault()?.Labels?.ToArray();
        var topCompLabels = vm.TopComputersYAxes.FirstOrDefault()?.Labels?.ToArray();
        var topUserLabels = vm.TopUsersCpuYAxes.FirstOrDefault()?.Labels?.ToArray();

        // Tab index → (title, series[], labels?)
        (string Title, (string, ISeries[], string[]?)[] Series) current = tabIndex switch
        {
            0 => ("Overview",     new (string, ISeries[], string[]?)[]
                  {
                      ("CPU & Memory",         vm.CpuMemSeries,     null),
                      ("Session Counts",       vm.SessionSeries,    null),
                  }),
            1 => ("Session Trends", new (string, ISeries[], string[]?)[]
                  { ("Session Trends",        vm.TrendsSeries,     null) }),
            2 => ("CPU Trends",     new (string, ISeries[], string[]?)[]
                  { ("CPU Trends",            vm.CpuTrendsSeries,  null) }),
            3 => ("Memory Trends",  new (string, ISeries[], string[]?)[]
                  { ("Memory Trends",         vm.MemTrendsSeries,  null) }),
            4 => ("Peak Hours",     new (string, ISeries[], string[]?)[]
                  { ("Peak Hours",            vm.PeakSeries,       peakLabels) }),
            5 => ("Bandwidth",      new (string, ISeries[], string[]?)[]
                  { ("RDP Bandwidth",         vm.BandwidthSeries,  null) }),
            6 => ("Top Computers",  new (string, ISeries[], string[]?)[]
                  { ("Top Computers",         vm.TopComputersSeries,    topCompLabels) }),
            7 => ("Top Users",      new (string, ISeries[], string[]?)[]
                  {
                      ("Top Users by CPU",    vm.TopUsersCpuSeries,     topUserLabels),
                      ("Top Users by Memory", vm.TopUsersMemSeries,     topUserLabels),
                  }),
            _ => ("Analytics",      System.Array.Empty<(string, ISeries[], string[]?)>()),
        };

        // Spaces are stripped from the title for the file name, so "Top Users" gives
        // Analytics_TopUsers_ followed by the local date as yyyyMMdd.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = $"Export {current.Title} PDF",
            Filter     = "PDF Files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            FileName   = $"Analytics_{current.Title.Replace(" ", "")}_{System.DateTime.Now:yyyyMMdd}.pdf"
        };
        // ShowDialog returns a nullable bool, so both cancel and a null result end the export
        // before any document is built.
        if (dlg.ShowDialog() != true) return;

        // Any exception from building or saving is reported as a warning box instead of
        // propagating out of the click handler.
        try
        {
            var pdfDoc = new PdfDocument();
            pdfDoc.Info.Title = $"FenleLio RDS Manager Enterprise (Special Edition) — {current.Title}";

            // For an unmapped tab index the array is empty, so no section is written. A writer
            // that finds no series of its expected type adds no page.
            foreach (var (sectionTitle, seriesArray, labels) in current.Series)
            {
                if (labels != null)
                    ExportCategoricalSeriesToPdf(pdfDoc, seriesArray, labels, sectionTitle);
                else
                    ExportTimeSeriesArrayToPdf(pdfDoc, seriesArray, sectionTitle);
            }

            pdfDoc.Save(dlg.FileName);
            MessageBox.Show($"Exported to {dlg.FileName}", "Export PDF",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"PDF export failed: {ex.Message}", "Export PDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only LineSeries of DateTimePoint are exported, and other series types in the array are
    /// ignored. One row is written per distinct timestamp, with one column per series.
    /// </summary>
    private static void ExportTimeSeriesArrayToPdf(PdfDocument doc, ISeries[] seriesArray, string sectionTitle)
    {
        var series = seriesArray.OfType<LineSeries<DateTimePoint>>().ToList();
        if (series.Count == 0) return;

        var page  = doc.AddPage();
        page.Orientation = PdfSharp.PageOrientation.Landscape;
        var gfx   = XGraphics.FromPdfPage(page);
        var titleFont   = new XFont("Arial", 14, XFontStyleEx.Bold);
        var headerFont  = new XFont("Arial", 11, XFontStyleEx.Bold);
        var dataFont    = new XFont("Arial", 9,  XFontStyleEx.Bold);
        var dataFontSm  = new XFont("Arial", 8,  XFontStyleEx.Regular);
        var black       = XBrushes.Black;

        double left = 30, y = 30;
        gfx.DrawString("FenleLio RDS Manager Enterprise (Special Edition) — Analytics", titleFont, black, left, y);
        y += 18;
        gfx.DrawString(sectionTitle, headerFont, black, left, y);
        y += 18;

        // Columns are 120 points wide, so with two series the headers sit at x = 30, 150 and 270.
        // A series without a name is headed "Value".
        var headers = new[] { "Timestamp" }
            .Concat(series.Select(s => s.Name ?? "Value"))
            .ToArray();
        double colW = 120;
        for (int i = 0; i < headers.Length; i++)
            gfx.DrawString(headers[i], dataFont, black, left + i * colW, y);
        y += 14;

        // Collect all unique datetimes
        var allDates = series
            .SelectMany(s => s.Values ?? Enumerable.Empty<DateTimePoint>())
            .Select(p => p.DateTime)
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Holds the time of the last written row. Skipping is measured against that row rather
        // than the previous date, so times 0 s, 0.6 s and 1.2 s write rows at 0 s and 1.2 s.
        DateTime? lastRow = null;
        foreach (var dt in allDates)
        {
            // A time within one second of the previous row shares that row, so near-equal times
            // of different series are not written twice.
            if (lastRow is { } last && (dt - last).TotalSeconds < 1) continue;
            lastRow = dt;
            // A continuation page starts at y = 30 with no title or column headers repeated.
            if (y > page.Height - 40)
            {
                page = doc.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                gfx  = XGraphics.FromPdfPage(page);
                y    = 30;
            }

            // The "g" format gives the current culture's short date and short time.
            gfx.DrawString(dt.ToString("g"), dataFontSm, black, left, y);
            for (int i = 0; i < series.Count; i++)
            {
                // Each cell takes the first point of that series within one second of the row
                // time. A missing point leaves the cell blank, and a value of 42.37 prints as
                // 42.4.
                var pt = series[i].Values?.FirstOrDefault(p => Math.Abs((p.DateTime - dt).TotalSeconds) < 1);
                var v  = pt?.Value is { } val ? $"{val:F1}" : "";
                gfx.DrawString(v, dataFontSm, black, left + (i + 1) * colW, y);
            }
            y += 12;
        }
    }

    /// <summary>
    /// Only the first RowSeries of double is written, and any further series in the array are
    /// ignored. If there is none, no page is added.
    /// </summary>
    private static void ExportCategoricalSeriesToPdf(PdfDocument doc, ISeries[] seriesArray, string[] labels, string sectionTitle)
    {
        var series = seriesArray.OfType<RowSeries<double>>().FirstOrDefault();
        if (series == null) return;

        // Null Values give a page with titles and headers but no rows.
        var values = (series.Values ?? Enumerable.Empty<double>()).ToList();

        var page  = doc.AddPage();
        page.Orientation = PdfSharp.PageOrientation.Landscape;
        var gfx   = XGraphics.FromPdfPage(page);
        var titleFont   = new XFont("Arial", 14, XFontStyleEx.Bold);
        var headerFont  = new XFont("Arial", 11, XFontStyleEx.Bold);
        var dataFont    = new XFont("Arial", 9,  XFontStyleEx.Bold);
        var dataFontSm  = new XFont("Arial", 8,  XFontStyleEx.Regular);
        var black       = XBrushes.Black;

        double left = 30, y = 30;
        gfx.DrawString("FenleLio RDS Manager Enterprise (Special Edition) — Analytics", titleFont, black, left, y);
        y += 18;
        gfx.DrawString(sectionTitle, headerFont, black, left, y);
        y += 18;
        gfx.DrawString("Category", dataFont, black, left, y);
        gfx.DrawString("Value",    dataFont, black, left + 220, y);
        y += 14;

        for (int i = 0; i < values.Count; i++)
        {
            if (y > page.Height - 40)
            {
                page = doc.AddPage();
                page.Orientation = PdfSharp.PageOrientation.Landscape;
                gfx  = XGraphics.FromPdfPage(page);
                y    = 30;
            }
            // Labels pair with values by position. With five values and three labels, rows 3 and 4
            // show their indexes "3" and "4". Labels beyond the value count are not printed.
            var label = i < labels.Length ? labels[i] : i.ToString();
            // Values print with two decimals in a column 220 points right of the label column.
            var val   = $"{values[i]:F2}";
            gfx.DrawString(label, dataFontSm, black, left,       y);
            gfx.DrawString(val,   dataFontSm, black, left + 220, y);
            y += 12;
        }
    }
}
