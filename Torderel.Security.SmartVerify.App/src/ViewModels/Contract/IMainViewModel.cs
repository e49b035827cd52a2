/*
 * Main window contract: a title plus menu bar and content slots, either of which may be null.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IMainViewModel: IBindableBase, INotifyPropertyChanged
    {
        string Title { get; }

        IBindableBase? CurrentMenuBarViewModel { get; }

        IBindableBase? CurrentContentViewModel { get; }
    }
}
