/*
 * Lets a view model receive navigation arguments; ViewModelNavigator calls NavigatedTo before
 * showing it.
 */
using System.ComponentModel;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface INavigatorAwareViewModelBase : IBindableBase, INotifyPropertyChanged
    {
        void NavigatedTo(params object[] parameter);
    }
}
