/*
 * Menu bar contract. Its commands are plain ICommand rather than IAsyncCommand, so callers can
 * trigger them but not await them. One login/logout command shares LoginLogoutText as its label.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IMenuBarViewModel: IBindableBase, INotifyPropertyChanged
    {
        ICommand OpenConfigurationCommand { get; }

        ICommand OpenOverviewCommand { get; }

        ICommand OpenLegalCommand { get; }

        bool IsOpenOverviewVisible { get; }

        bool IsAuthenticated { get; }

        ICommand LoginLogoutCommand { get; }

        string LoginLogoutText { get; }
    }
}
