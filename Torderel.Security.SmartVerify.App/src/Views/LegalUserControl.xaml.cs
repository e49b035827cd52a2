/*
 * Code-behind for LegalUserControl; its constructor only calls InitializeComponent to load the
 * XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views;

/// <summary>
/// Interaktionslogik für LegalUserControl.xaml
/// </summary>
public partial class LegalUserControl : UserControl
{
    public LegalUserControl()
    {
        InitializeComponent();
    }
}
