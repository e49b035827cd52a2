using System;
using System.Windows;
using System.Windows.Interop;

using Torderel.Security.SmartVerify.SmartCard.Contract;

using Microsoft.Extensions.DependencyInjection;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window handle exists only from this point. The shared ICalvaNorHostApi receives this
        /// window's messages and its handle.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwndSource = (HwndSource)HwndSource.FromVisual(this);
            ICalvaNorHostApi hostApi = App.ServiceProvider.GetRequiredService<ICalvaNorHostApi>();
            hwndSource.AddHook(hostApi.WndProc);
            hostApi.SetWndHandlePtr(hwndSource.Handle);
        }
    }
}
