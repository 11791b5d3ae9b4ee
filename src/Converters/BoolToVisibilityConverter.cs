/*
 * Maps a bound bool to Visible or Collapsed and back for WPF bindings. Anything that is not a
 * bool, including null, becomes Collapsed, and anything that is not a Visibility converts back to
 * false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PstSplit.Converters

{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
                return visibility == Visibility.Visible;
            return false;
        }
    }
} 
