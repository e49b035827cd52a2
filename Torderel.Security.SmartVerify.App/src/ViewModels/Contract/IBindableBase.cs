using System.ComponentModel;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    /// <summary>
    /// What BindableBase offers: change notification. Screens and menu bar are handed around as
    /// this type.
    /// </summary>
    public interface IBindableBase : INotifyPropertyChanged
    {
    }
}
