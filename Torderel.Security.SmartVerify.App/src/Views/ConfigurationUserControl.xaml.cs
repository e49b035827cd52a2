/*
 * Code-behind for ConfigurationUserControl, whose constructor only loads the control's XAML markup
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views;

/// <summary>
/// Interaktionslogik für ConfigurationUserControl.xaml
/// </summary>
public partial class ConfigurationUserControl : UserControl
{
    public ConfigurationUserControl() => InitializeComponent();
}
