/*
 * Login page contract: a settable LoginMode, a PIN held as a SecureString, an awaitable
 * AuthenticateCommand, and validation through IDataErrorInfo.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using System.ComponentModel;
using System.Security;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface ILoginViewModel : IBindableBase, INotifyPropertyChanged, IDataErrorInfo
    {
        LoginMode LoginMode { set; get; }

        IAsyncCommand AuthenticateCommand { get; }

        SecureString Pin { get; set; }

        bool IsPasswordBoxEnabled { get; }

        string UserSettingsFileName { get; }
    }
}
