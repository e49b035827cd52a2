/*
 * Code-behind for PaymentOrderUserControl, whose constructor only calls InitializeComponent to
 * load its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views;

/// <summary>
/// Interaktionslogik für PaymentOrderUserControl.xaml
/// </summary>
public partial class PaymentOrderUserControl : UserControl
{
    public PaymentOrderUserControl()
    {
        InitializeComponent();
    }
}
