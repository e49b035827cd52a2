/*
 * Code-behind for OverviewUserControl. Its constructor does nothing beyond calling
 * InitializeComponent, which loads the control's XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaktionslogik für OverviewUserControl.xaml
    /// </summary>
    public partial class OverviewUserControl : UserControl
    {
        public OverviewUserControl()
        {
            InitializeComponent();
        }
    }
}
