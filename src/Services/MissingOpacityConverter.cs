/*
 * Maps a bound bool to an opacity: true gives 0.4, and false or any non-bool gives 1.0. Converting
 * back throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace BBoundry.Services;

public class MissingOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool missing && missing ? 0.4 : 1.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
