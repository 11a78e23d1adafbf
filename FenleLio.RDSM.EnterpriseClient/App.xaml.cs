/*
 * Boots the WPF application: it loads saved settings, applies the matching theme and installs a
 * font resolver for PDF generation. It then asks for a collector address in a modal dialog before
 * any main window is created. Settings is one shared static object that other windows read and
 * change, and it is saved again on exit. Cancelling the dialog ends the application with no main
 * window, and a failure while building the window reports the error and exits with code 1.
 */
using System;
using System.Windows;
using System.Linq;
using PdfSharp.Fonts;
using FenleLio.RDSM.EnterpriseClient.Models;
using FenleLio.RDSM.EnterpriseClient.Services;
using FenleLio.RDSM.EnterpriseClient.Views;
using FenleLio.RDSM.EnterpriseClient.ViewModels;
using FenleLio.RDSM.EnterpriseClient.Converters;

namespace FenleLio.RDSM.EnterpriseClient
{
    public partial class App : Application
    {
        public const string Version = "2026.04.04-SE";
        /// <summary>
        /// Starts as defaults so static readers never see null before OnStartup replaces it with
        /// the loaded copy.
        /// </summary>
        public static AppSettings Settings { get; private set; } = new AppSettings();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // Inject settings and theme
            Settings = SettingsService.Load();
            // Applied before any window is created, so windows open with the saved theme's
            // resources already merged.
            SetTheme(Settings.IsDarkMode);

            // Setup PdfSharp global fonts
            GlobalFontSettings.FontResolver = new WindowsFontResolver();

            var connectDialog = new ConnectDialog();
            var result = connectDialog.ShowDialog();

            // ShowDialog returns bool?, so both null and false (closed or cancelled) count as no
            // collector chosen.
            if (result != true)
            {
                Shutdown();
                return;
            }

            try
            {
                var mainWindow = new MainWindow(connectDialog.CollectorUrl);
                // Ties the application's lifetime to the main window, so closing it shuts down
                // even if other windows remain open.
                mainWindow.Closed += (_, _) => Shutdown();
                mainWindow.Show();
                
                // Welcome Dialog for new users
                if (!Settings.WelcomeDialogShown)
                {
                    var welcome = new WelcomeDialog { Owner = mainWindow };
                    welcome.ShowDialog();
                    // The flag is set and saved only after the dialog closes, so the welcome shows
                    // once per settings file.
                    Settings.WelcomeDialogShown = true;
                    SettingsService.Save(Settings);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open the main window:\n\n" + ex.Message,
                    "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SettingsService.Save(Settings);
            base.OnExit(e);
        }

        public static void SetTheme(bool isDark)
        {
            var dict = Current.Resources.MergedDictionaries;
            // Finds the current theme by a "Theme" substring in its source; dictionaries without a
            // Source fail the null-conditional check and are skipped, and only the first match is
            // removed.
            var existing = dict.FirstOrDefault(d => d.Source?.OriginalString.Contains("Theme") == true);
            if (existing != null) dict.Remove(existing);

            var themeUri = isDark 
                ? new Uri("Resources/DarkTheme.xaml", UriKind.Relative) 
                : new Uri("Resources/LightTheme.xaml", UriKind.Relative);
            
            // Inserted at index 0 so dictionaries merged after it win key lookups over theme
            // entries.
            dict.Insert(0, new ResourceDictionary { Source = themeUri });
        }
    }
}
