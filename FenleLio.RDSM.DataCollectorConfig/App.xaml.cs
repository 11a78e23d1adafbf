/*
 * Loads the saved settings, applies the light or dark theme, points the service manager at its
 * executable and extracts it when the service is not running or the file is missing, then opens
 * the database and shows the main window. A database failure shows an error box and exits with
 * code 1.
 */
using System.IO;
using System.Linq;
using System.Windows;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollectorConfig;

public partial class App : System.Windows.Application
{
    public const string Version = "2026.04.04-SE";

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		var settings = FenleLio.RDSM.Shared.Services.DatabaseService.LoadSettingsFromDefaultCfg();
		
		SetTheme(settings.IsDarkMode);
		
		Services.ServiceManager.Configure(settings.CustomServiceExePath);
		if (!Services.ServiceManager.IsRunning() || !File.Exists(Services.ServiceManager.ServiceExePath))
		{
			// Extraction errors are swallowed, so startup goes on even without the service
			// executable.
			try { Services.ServiceManager.ExtractServiceExe(); } catch { }
		}

		try
		{
			var db = new FenleLio.RDSM.Shared.Services.DatabaseService(settings.CustomDatabasePath);
			db.Initialize();
			new MainWindow(db, settings).Show();
		}
		catch (System.Exception ex)
		{
			System.Windows.MessageBox.Show(
				$"Failed to initialise the database:\n\n{ex.Message}",
				"Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
			Shutdown(1);
		}
	}

	public static void SetTheme(bool isDark)
	{
		var appResources = System.Windows.Application.Current.Resources.MergedDictionaries;
		// Only the first merged dictionary whose source contains "Theme" is swapped. Inserting the
		// new one at index 0 lets later merged dictionaries override its keys.
		var oldTheme = appResources.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains("Theme"));
		if (oldTheme != null)
		{
			appResources.Remove(oldTheme);
		}

		var uri = isDark ? new System.Uri("Resources/DarkTheme.xaml", System.UriKind.Relative) : new System.Uri("Resources/LightTheme.xaml", System.UriKind.Relative);
		appResources.Insert(0, new ResourceDictionary() { Source = uri });
	}
}
