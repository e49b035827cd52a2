/*
 * Code-behind for LoginUserControl. Its constructor does nothing beyond calling
 * InitializeComponent, which loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaktionslogik für LoginUserControl.xaml
    /// </summary>
    public partial class LoginUserControl : UserControl
    {
        public LoginUserControl()
        {
            InitializeComponent();
        }
    }
}
