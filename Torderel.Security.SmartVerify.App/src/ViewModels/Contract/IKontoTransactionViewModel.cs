using System.ComponentModel;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    /// <summary>
    /// A Konto row; it adds nothing to ITransactionViewModel.
    /// </summary>
    public interface IKontoTransactionViewModel : ITransactionViewModel, IBindableBase, INotifyPropertyChanged
    {
    }
}
