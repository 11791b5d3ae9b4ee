using System;
using System.Windows.Data;

namespace PstSplit.converter
{
    /// <summary>
    /// Negates a bound bool in both directions; a non-bool or null value throws on the cast.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
} 
