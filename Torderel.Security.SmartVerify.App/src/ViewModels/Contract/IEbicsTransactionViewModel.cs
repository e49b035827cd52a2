/*
 * Adds a settable EbicsName to the shared transaction item shape.
 */
using System.ComponentModel;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IEbicsTransactionViewModel: ITransactionViewModel, IBindableBase, INotifyPropertyChanged
    {
        string EbicsName { get; set; }
    }
}
