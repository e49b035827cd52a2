/*
 * Navigation contract. The parameterised overload requires a navigation-aware view model so the
 * arguments have a receiver, and ContentViewModelChanged carries the new view model.
 */
using System;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IViewModelNavigator
    {
        IBindableBase? ContentViewModel { get; }

        void NavigateTo<T>() where T : IBindableBase;

        void NavigateTo<T>(params object[] parameter) where T : INavigatorAwareViewModelBase;

        event EventHandler<IBindableBase> ContentViewModelChanged;
    }
}
