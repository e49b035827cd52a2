/*
 * Exposes every view model as a property for XAML binding and creates each one on first access.
 * When the running Application is this program's App, instances come from App.ServiceProvider.
 * Otherwise, as in the designer, the parameterless constructors build design-time instances. Each
 * Lazy caches its result, so one locator returns the same instance for a property every time.
 * Whether two locators share instances depends on how the service provider registers the types.
 */
using System;
using System.Windows;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Microsoft.Extensions.DependencyInjection;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    public class ViewModelLocator
    {
        /// <summary>
        /// Filled in InitializeViewModels from the constructor, so they are never null after
        /// construction.
        /// </summary>
        private Lazy<IConfigurationViewModel> configurationViewModelLazy;
        private Lazy<ILegalViewModel> legalViewModelLazy;
        private Lazy<ILoginViewModel> loginViewModelLazy;
        private Lazy<IMainViewModel> mainViewModelLazy;
        private Lazy<IMenuBarViewModel> menuBarViewModelLazy;
        private Lazy<IOverviewViewModel> overviewViewModelLazy;
        private Lazy<IPaymentOrderViewModel> paymentOrderViewModelLazy;

        public ViewModelLocator()
        {
            InitializeViewModels();
        }

        /// <summary>
        /// The first read of a property runs its factory. Later reads return the cached value.
        /// </summary>
        public IMainViewModel MainViewModel => mainViewModelLazy.Value;
        public IMenuBarViewModel MenuBarViewModel => menuBarViewModelLazy.Value;
        public IConfigurationViewModel ConfigurationViewModel => configurationViewModelLazy.Value;
        public IOverviewViewModel OverviewViewModel => overviewViewModelLazy.Value;
        public IPaymentOrderViewModel PaymentOrderViewModel => paymentOrderViewModelLazy.Value;
        public ILoginViewModel LoginViewModel => loginViewModelLazy.Value;
        public ILegalViewModel LegalViewModel => legalViewModelLazy.Value;

        private void InitializeViewModels()
        {
            // The check runs once at construction, and every factory captures the result. In the
            // designer, Application.Current is not this App.
            var isDesignMode = (Application.Current is App) == false;

            mainViewModelLazy = new Lazy<IMainViewModel>(() =>
            {
                // GetRequiredService throws when the interface is not registered. The same pattern
                // repeats for each view model below.
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<IMainViewModel>()
                    : new MainViewModel();
            });

            menuBarViewModelLazy = new Lazy<IMenuBarViewModel>(() =>
            {
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<IMenuBarViewModel>()
                    : new MenuBarViewModel();
            });

            configurationViewModelLazy = new Lazy<IConfigurationViewModel>(() =>
            {
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<IConfigurationViewModel>()
                    : new ConfigurationViewModel();
            });

            overviewViewModelLazy = new Lazy<IOverviewViewModel>(() =>
            {
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<IOverviewViewModel>()
                    : new OverviewViewModel();
            });

            paymentOrderViewModelLazy = new Lazy<IPaymentOrderViewModel>(() =>
            {
                // The design-time branch uses the constructor that fills sample data and leaves
                // the services null.
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<IPaymentOrderViewModel>()
                    : new PaymentOrderViewModel();
            });

            loginViewModelLazy = new Lazy<ILoginViewModel>(() =>
            {
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<ILoginViewModel>()
                    : new LoginViewModel();
            });

            legalViewModelLazy = new Lazy<ILegalViewModel>(() =>
            {
                return isDesignMode == false
                    ? App.ServiceProvider.GetRequiredService<ILegalViewModel>()
                    : new LegalViewModel();
            });
        }
    }
}
