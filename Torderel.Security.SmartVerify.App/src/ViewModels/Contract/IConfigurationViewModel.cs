/*
 * Settings page contract: read-only logging and proxy values, an editable local-bypass flag, and a
 * logging-directory command. IDataErrorInfo plus PortError and HostnameError carry validation
 * text, and the port is held as a string.
 */
using System.ComponentModel;
using System.Security;
using System.Windows;
using Torderel.Security.SmartVerify.Shared.Contract;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IConfigurationViewModel: IBindableBase, INotifyPropertyChanged, IDataErrorInfo
    {
        Torderel.Security.SmartVerify.App.ViewModels.Commands.IAsyncCommand NavigateToLoggingDirectory { get; }

        string LoggingDirectory { get; }

        bool? IsLoggingEnabled { get; }

        ProxyMode ProxyMode { get; }

        string? ProxyHostname { get; }

        string ProxyPort { get; }

        string? ProxyUserName { get; }

        SecureString? ProxyPassword { get; }

        bool BypassOnLocal { set; get; }

        string? PortError { get; }

        string? HostnameError { get; }

        string CompleteVersionNumber { get; }
    }
}
