/*
 * Code-behind for MenuBarUserControl. Its constructor does nothing beyond calling
 * InitializeComponent, which loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaktionslogik für MenuBarUserControl.xaml
    /// </summary>
    public partial class MenuBarUserControl : UserControl
    {
        public MenuBarUserControl()
        {
            InitializeComponent();
        }
    }
}
