using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenleLio.RDSM.EnterpriseClient.Converters;

/// <summary>Visible when the bound AppPage equals the page given as the converter parameter.</summary>
public class PageVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
