/*
 * Maps a bound bool to a WPF Visibility and back for data binding: true shows the element and
 * false collapses it; the parameter and culture arguments are unused.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Torderel.Security.SmartVerify.App.Resources.Converter
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a bool, including null, collapses the element.
            switch (value)
            {
                // A nullable bool with a value arrives boxed as a plain bool, so it matches here
                // too.
                case bool input:
                {
                    return input ? Visibility.Visible : Visibility.Collapsed;
                }
                default:
                    return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden converts back to false, the same as Collapsed.
            switch (value)
            {
                case Visibility input:
                {
                    // Only Visible gives true, so true round-trips to true.
                    return input == Visibility.Visible;
                }
                default:
                    return false;
            }
        }
    }
}
