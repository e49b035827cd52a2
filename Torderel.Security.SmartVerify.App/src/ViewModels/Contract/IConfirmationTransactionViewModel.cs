using System.ComponentModel;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    /// <summary>
    /// A confirmation row; it adds nothing to ITransactionViewModel.
    /// </summary>
    public interface IConfirmationTransactionViewModel : ITransactionViewModel, IBindableBase, INotifyPropertyChanged
    {
    }
}
