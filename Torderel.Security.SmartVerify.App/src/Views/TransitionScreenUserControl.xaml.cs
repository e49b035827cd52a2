/*
 * Code-behind for TransitionScreenUserControl. Its constructor does nothing beyond calling
 * InitializeComponent, which loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views;

/// <summary>
/// Interaktionslogik für TransitionScreenUserControl.xaml
/// </summary>
public partial class TransitionScreenUserControl : UserControl
{
    public TransitionScreenUserControl()
    {
        InitializeComponent();
    }
}
