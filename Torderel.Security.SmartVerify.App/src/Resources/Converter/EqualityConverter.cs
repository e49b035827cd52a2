/*
 * Two-way converter that tests the bound value against the converter parameter, as used when
 * binding radio buttons to one enum value.
 */
using System;
using System.Windows.Data;

namespace Torderel.Security.SmartVerify.App.Resources.Converter
{
    public class EqualityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value yields null rather than false.
            return value?.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a target value of true writes the parameter back; false leaves the source
            // unchanged.
            return Equals(value, true) ? parameter : Binding.DoNothing;
        }
    }
}
