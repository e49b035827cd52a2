/*
 * Overview page contract: OverviewMode includes failure states, and Transactions is an observable
 * list that notifies the view when items are added or removed.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IOverviewViewModel : INavigatorAwareViewModelBase
    {
        OverviewMode OverviewMode { get; }

        string GreetingText { get; }

        ObservableCollection<ITransactionViewModel> Transactions { get; }

        ICommand UpdateCommand { get; }

        IAsyncCommand NavigateToHelpDocumentCommand { get; }
    }
}
