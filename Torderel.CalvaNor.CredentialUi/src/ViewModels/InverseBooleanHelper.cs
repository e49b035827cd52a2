using System;
using System.Globalization;
using System.Windows.Data;

namespace Torderel.CalvaNor.CredentialUi.ViewModels;

/// <summary>
/// Negates a bool in both directions, for example to enable the dialog while it is not busy.
/// </summary>
public class InverseBooleanHelper : IValueConverter
{
    public static InverseBooleanHelper Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}
