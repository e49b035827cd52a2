/*
 * Legal page contract: three awaitable commands, one each for terms of use, imprint and privacy.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using System.ComponentModel;
using System.Security;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface ILegalViewModel: IBindableBase, INotifyPropertyChanged
    {
        IAsyncCommand NavigateToTermsOfUse { get; }

        IAsyncCommand NavigateToImprint { get; }

        IAsyncCommand NavigateToPrivacy { get; }
    }
}
